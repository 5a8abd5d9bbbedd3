// Stands in for the platform's start of a MAUI app, which Linux lacks: the main thread becomes
// the UI loop, MAUI gets its dispatcher there and the device's services, the app is built from
// MauiProgram.CreateMauiApp() and its window opened; commands come from standard input.
using System.Text;
using Microsoft.Maui.Dispatching;

namespace Host;

static class Program
{
	static void Main()
	{
		Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
		var loop = new MainLoop();
		DispatcherProvider.SetCurrent(loop);
		var screen = new Screen(loop);
		Platform.Install(screen);
		// Built on the loop: MAUI then takes the loop as the application's dispatcher and routes
		// MainThread.BeginInvokeOnMainThread / InvokeOnMainThreadAsync to it.
		loop.Dispatch(() => screen.Start(TellaTra.MauiProgram.CreateMauiApp()));
		new Thread(screen.ReadCommands) { IsBackground = true }.Start();
		loop.Run();
	}
}
