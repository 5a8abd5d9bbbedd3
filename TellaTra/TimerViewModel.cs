/*
 * Counts whole seconds on a background loop and raises TimerTick each time the count reaches a set
 * maximum, then starts the count again from zero. StartAsync stores the maximum and launches the
 * loop without awaiting it. Stop and ResetAsync end the loop by cancelling its token source. Each
 * counting step runs through the dispatcher captured at construction, so the counter and the
 * TimerTick handlers run on that dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaTra
{
    //=======================================================
    public class TimerViewModel : ObservableObject
    {
        private CancellationTokenSource _cts;
        private Task _timerTask;

        int Counter;
        int MaxCounter;
        bool IsRunning;

        private readonly TimeSpan _interval = TimeSpan.FromSeconds(1);
        private readonly IDispatcher _dispatcher;

        public event Action<int> TimerTick;  // тик с текущим счётчиком
        //=======================================================
        public TimerViewModel(Action<int> TimerTick_in)
        {
            // Taken from the constructing thread, so every later count step is queued back onto
            // that thread.
            _dispatcher = Dispatcher.GetForCurrentThread();
            TimerTick+= TimerTick_in;
        }
        //=======================================================
        public async Task StartAsync(int secondCounter)
        {
            if (IsRunning) return;

            MaxCounter = secondCounter;
            Counter = 0;
            IsRunning = true;
            _cts = new CancellationTokenSource();
            _timerTask = RunTimerLoopAsync(_cts.Token);
        }
        //=======================================================
        public void Stop()
        {
            if (!IsRunning) return;

            _cts?.Cancel();
            // Stop does not wait for the loop to end; a step that is already queued sees the
            // cancelled token and changes nothing.
            IsRunning = false;
        }
        //=======================================================
        public async Task ResetAsync()
        {
            // When stopped, only the count is cleared and no loop is started.
            if (!IsRunning)
            {
                Counter = 0;
                return;
            }

            // Отменяем текущий цикл
            _cts?.Cancel();

            // Ждём окончания
            if (_timerTask != null)
            {
                // The old loop must finish first, or it could still add a second after the count
                // was zeroed.
                try { await _timerTask; }
                catch (OperationCanceledException) { }
            }

            // Сбрасываем
            Counter = 0;

            // Запускаем заново
            _cts = new CancellationTokenSource();
            _timerTask = RunTimerLoopAsync(_cts.Token);
        }
        //=======================================================
        private async Task RunTimerLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // On cancellation the delay throws, and the catch below ends the loop quietly.
                    await Task.Delay(_interval, token);

                    await _dispatcher.DispatchAsync(() =>
                    {
                        // A step queued before Stop or Reset leaves the next period's count alone.
                        if (token.IsCancellationRequested) return;
                        Counter++;

                        // With MaxCounter 5, the event fires after seconds 5, 10, 15 and so on. A
                        // maximum of 0 or less is never matched, because the count starts at 1.
                        if(Counter == MaxCounter)
                        {
                            Counter = 0;
                            TimerTick?.Invoke(MaxCounter);
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // нормальное завершение при Stop/Reset
            }
        }
        //=======================================================
        ~TimerViewModel()
        {
            _cts?.Cancel();
            _cts?.Dispose();
        }
    }
    //===========================
}
