// Stands in for the desktop's screen, keyboard and mouse, and for the platform's window and shell
// renderers: the window's visible page gets a handler and is sent appearing (the one it replaces,
// disappearing), a shell's page is made from its template when it is shown; `show` prints that
// page in text with the open popup above it, alerts print as they come, and the commands read from
// standard input act on the page as a user would.
using System.Globalization;
using System.Text;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Storage;

namespace Host;

sealed class Screen
{
	readonly MainLoop loop;
	IMauiContext context;
	Window window;
	Page shown;
	readonly List<(AlertArguments Alert, TaskCompletionSource<bool> Answer)> alerts = new();
	TaskCompletionSource<FileResult> file;

	public Screen(MainLoop loop) => this.loop = loop;

	/// <summary>Opens the app's window, as a platform does at launch. Runs on the loop.</summary>
	public void Start(MauiApp mauiApp)
	{
		context = new MauiContext(new PlatformServices(mauiApp.Services, Alert));
		var app = mauiApp.Services.GetRequiredService<IApplication>();
		window = (Window)app.CreateWindow(new ActivationState(context));
		window.Handler = new WindowHandler(context);
		((IWindow)window).Created();
		((IWindow)window).Activated();
		loop.AfterEach = Update;
		Update();
	}

	/// <summary>Keeps the shown page in step with the window, as a platform's renderers do.</summary>
	void Update()
	{
		var root = window.Page;
		if (root == null) return;
		if (root.Handler == null)
		{
			root.Handler = new PageHandler(context);
			// A shell renderer shows the new page as soon as the shell's item changes.
			root.PropertyChanged += (sender, e) =>
			{
				if (e.PropertyName == nameof(Shell.CurrentItem) && sender == window.Page) Update();
			};
		}
		var page = root;
		if (root is Shell shell)
		{
			if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
				content.GetOrCreateContent();
			page = shell.CurrentPage ?? root;
		}
		if (page == shown) return;
		var old = shown;
		shown = page;
		if (old != null) ((IPageController)old).SendDisappearing();
		if (page.Handler == null) page.Handler = new PageHandler(context);
		((IPageController)page).SendAppearing();
	}

	Task<bool> Alert(Page page, AlertArguments alert)
	{
		var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		lock (alerts)
		{
			alerts.Add((alert, answer));
			var buttons = string.Join("|", new[] { alert.Accept, alert.Cancel }.Where(b => b != null));
			Console.WriteLine("ALERT " + alert.Title + ": " + Fold(alert.Message) + " [" + buttons + "]");
		}
		return answer.Task;
	}

	public Task<FileResult> AskFile(string title)
	{
		var pick = new TaskCompletionSource<FileResult>(TaskCreationOptions.RunContinuationsAsynchronously);
		file = pick;
		Console.WriteLine("FILE? " + title);
		return pick.Task;
	}

	/// <summary>Reads commands until the end of input or quit; each runs on the loop in turn.</summary>
	public void ReadCommands()
	{
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			line = line.Trim();
			var space = line.IndexOf(' ');
			var verb = space < 0 ? line : line[..space];
			var rest = space < 0 ? "" : line[(space + 1)..].Trim();
			if (verb == "") continue;
			if (verb == "quit") break;
			if (verb == "wait")
			{
				if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
					Thread.Sleep(TimeSpan.FromSeconds(seconds));
				else
					Console.WriteLine("? wait needs seconds: " + rest);
				continue;
			}
			OnLoop(() => Command(verb, rest));
		}
		OnLoop(() =>
		{
			// Closing the window, as the user would, ends the app.
			try { ((IWindow)window).Destroying(); }
			finally { Environment.Exit(0); }
		});
	}

	void OnLoop(Action action)
	{
		using var done = new ManualResetEventSlim();
		loop.Dispatch(() =>
		{
			try { action(); }
			finally { done.Set(); }
		});
		done.Wait();
	}

	void Command(string verb, string rest)
	{
		var space = rest.IndexOf(' ');
		var name = space < 0 ? rest : rest[..space];
		var text = space < 0 ? "" : rest[(space + 1)..];
		switch (verb)
		{
			case "show":
				Console.Write(Render());
				break;
			case "tap":
				Tap(rest);
				break;
			case "type":
				if (Find<Entry>(name) is Entry entry)
				{
					entry.Text = text;
					entry.SendCompleted();
				}
				break;
			case "pick":
				if (Find<Picker>(name) is Picker picker)
				{
					var index = picker.Items.IndexOf(text);
					if (index < 0) Console.WriteLine("? no item: " + text);
					else picker.SelectedIndex = index;
				}
				break;
			case "toggle":
				if (Find<Switch>(name) is Switch toggle) toggle.IsToggled = !toggle.IsToggled;
				break;
			case "answer":
				Answer(rest);
				break;
			case "file":
				GiveFile(rest);
				break;
			default:
				Console.WriteLine("? unknown command: " + verb);
				break;
		}
	}

	void Tap(string target)
	{
		var button = Controls().OfType<Button>().FirstOrDefault(b => b.StyleId == target || b.Text == target);
		if (button != null)
		{
			if (!button.IsEnabled)
			{
				Console.WriteLine("? disabled: " + target);
				return;
			}
			var control = (IButton)button;
			control.Pressed();
			control.Released();
			control.Clicked();
			return;
		}
		var item = FlyoutItems().FirstOrDefault(e => ItemText(e) == target);
		if (item != null)
		{
			((IShellController)window.Page).OnFlyoutItemSelected(item);
			return;
		}
		Console.WriteLine("? nothing to tap: " + target);
	}

	void Answer(string button)
	{
		lock (alerts)
		{
			var index = alerts.FindIndex(a => a.Alert.Accept == button || a.Alert.Cancel == button);
			if (index < 0)
			{
				Console.WriteLine("? no alert with: " + button);
				return;
			}
			var (alert, answer) = alerts[index];
			alerts.RemoveAt(index);
			answer.SetResult(alert.Accept == button);
		}
	}

	void GiveFile(string path)
	{
		if (file == null)
		{
			Console.WriteLine("? no file asked for");
			return;
		}
		if (!File.Exists(path))
		{
			Console.WriteLine("? no such file: " + path);
			return;
		}
		var pick = file;
		file = null;
		pick.SetResult(Platform.File(Path.GetFullPath(path)));
	}

	/// <summary>The visible control of that x:Name, in the open popup first, then on the page.</summary>
	T Find<T>(string name) where T : VisualElement
	{
		var found = Controls().OfType<T>().FirstOrDefault(c => c.StyleId == name);
		if (found == null) Console.WriteLine("? no " + typeof(T).Name + ": " + name);
		else if (!found.IsEnabled)
		{
			Console.WriteLine("? disabled: " + name);
			return null;
		}
		return found;
	}

	/// <summary>The visible controls of the newest popup, then those of the shown page.</summary>
	IEnumerable<Element> Controls()
	{
		var popup = NewestPopup();
		if (popup != null)
			foreach (var element in Visible(popup))
				yield return element;
		if (shown != null)
			foreach (var element in Visible(shown))
				yield return element;
	}

	static Popup NewestPopup()
	{
		lock (Popup.OpenPopups) return Popup.OpenPopups.LastOrDefault();
	}

	static IEnumerable<Element> Visible(Element element)
	{
		if (element is VisualElement visual && !visual.IsVisible) yield break;
		yield return element;
		foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
			foreach (var inner in Visible(child))
				yield return inner;
	}

	/// <summary>The shell's visible flyout entries: its items, then its menu items, in order.</summary>
	IEnumerable<Element> FlyoutItems()
	{
		if (window.Page is not Shell shell) return Enumerable.Empty<Element>();
		return ((IShellController)shell).GenerateFlyoutGrouping().SelectMany(group => group);
	}

	static string ItemText(Element item) => ((BaseShellItem)item).Title;

	string Render()
	{
		var text = new StringBuilder();
		text.Append("=== ").Append(Fold(shown?.Title)).Append('\n');
		var popup = NewestPopup();
		if (popup != null)
		{
			text.Append("--- popup\n");
			foreach (var element in Visible(popup)) Line(text, element);
			text.Append("--- /popup\n");
		}
		if (shown != null)
			foreach (var element in Visible(shown)) Line(text, element);
		foreach (var item in FlyoutItems())
			text.Append(item is IMenuItemController ? "Menu: " : "Flyout: ").Append(Fold(ItemText(item))).Append('\n');
		text.Append("=== end\n");
		return text.ToString();
	}

	/// <summary>One control a line: its kind, its x:Name where it has one, its state.</summary>
	static void Line(StringBuilder text, Element element)
	{
		var (kind, value) = element switch
		{
			Label label => ("Label", Fold(label.Text ?? label.FormattedText?.ToString())),
			Entry entry => ("Entry", "'" + Fold(entry.Text) + "'"),
			Picker picker => ("Picker", string.Join(" ", picker.Items.Select((item, i) => i == picker.SelectedIndex ? "*" + Fold(item) + "*" : "[" + Fold(item) + "]"))),
			Switch toggle => ("Switch", toggle.IsToggled ? "on" : "off"),
			CheckBox check => ("CheckBox", check.IsChecked ? "checked" : "unchecked"),
			ProgressBar bar => ("ProgressBar", Math.Round(bar.Progress * 100).ToString(CultureInfo.InvariantCulture) + "%"),
			Button button => ("Button", Fold(button.Text)),
			_ => (null, null),
		};
		if (kind == null) return;
		text.Append(kind);
		if (!string.IsNullOrEmpty(element.StyleId)) text.Append(' ').Append(element.StyleId);
		text.Append(": ").Append(value);
		if (element is VisualElement { IsEnabled: false }) text.Append(" (disabled)");
		text.Append('\n');
	}

	static string Fold(string text) => (text ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
}
