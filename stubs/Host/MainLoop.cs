// Stands in for the platform's UI thread: one thread that runs queued work in order, with MAUI's
// dispatcher and dispatcher timers on it and the SynchronizationContext a UI thread has, so that
// an await begun on it resumes on it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Host;

sealed class MainLoop : IDispatcher, IDispatcherProvider
{
	readonly BlockingCollection<Action> queue = new();
	readonly Thread thread = Thread.CurrentThread;

	/// <summary>Runs after each piece of work, as a platform's renderer catches up with the page.</summary>
	public Action AfterEach;

	public bool IsDispatchRequired => Thread.CurrentThread != thread;

	public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;

	public bool Dispatch(Action action)
	{
		queue.Add(action);
		return true;
	}

	public bool DispatchDelayed(TimeSpan delay, Action action)
	{
		Task.Delay(delay).ContinueWith(_ => Dispatch(action));
		return true;
	}

	public IDispatcherTimer CreateTimer() => new LoopTimer(this);

	/// <summary>Runs the queue on the calling thread, the one that created the loop, for ever.</summary>
	public void Run()
	{
		SynchronizationContext.SetSynchronizationContext(new LoopContext(this));
		foreach (var action in queue.GetConsumingEnumerable())
		{
			try
			{
				action();
				AfterEach?.Invoke();
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("EXCEPTION " + e);
			}
		}
	}
}

sealed class LoopContext : SynchronizationContext
{
	readonly MainLoop loop;

	public LoopContext(MainLoop loop) => this.loop = loop;

	public override void Post(SendOrPostCallback callback, object state) => loop.Dispatch(() => callback(state));

	public override void Send(SendOrPostCallback callback, object state)
	{
		if (!loop.IsDispatchRequired)
		{
			callback(state);
			return;
		}
		var task = new Task(() => callback(state));
		loop.Dispatch(task.RunSynchronously);
		task.GetAwaiter().GetResult();
	}

	public override SynchronizationContext CreateCopy() => this;
}

/// <summary>A timer whose ticks run on the loop.</summary>
sealed class LoopTimer : IDispatcherTimer
{
	readonly MainLoop loop;
	Timer timer;

	public LoopTimer(MainLoop loop) => this.loop = loop;

	public TimeSpan Interval { get; set; }
	public bool IsRepeating { get; set; } = true;
	public bool IsRunning => timer != null;
	public event EventHandler Tick;

	public void Start()
	{
		if (timer != null) return;
		Timer started = null;
		started = timer = new Timer(_ => loop.Dispatch(() => Fire(started)));
		started.Change(Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
	}

	public void Stop()
	{
		timer?.Dispose();
		timer = null;
	}

	void Fire(Timer from)
	{
		// A tick queued before Stop, or by a timer since replaced, is dropped.
		if (from != timer) return;
		if (!IsRepeating) Stop();
		Tick?.Invoke(this, EventArgs.Empty);
	}
}
