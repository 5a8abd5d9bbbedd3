using System.Diagnostics;
using System.Text;
using Xunit;

namespace TellaTra.Tests;

// Runs the app as a user does: the start (stubs/Host) with commands on its standard input and
// its text screen on the output, beside the device stand-in (stubs/Device) on one of its links.
public sealed class Session : IDisposable
{
	public static readonly string Root = FindRoot();
	static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

	readonly Process host;
	readonly List<Process> devices = new();
	readonly StringBuilder output = new();
	int mark;

	public Session(string blePeripheral = null)
	{
		var start = Start("Host");
		start.Environment["LD_PRELOAD"] = Path.Combine(Bin("Host"), "libmodemlines.so");
		if (blePeripheral != null) start.Environment["BLE_PERIPHERAL"] = blePeripheral;
		// Its errors join the output: an exception the app let escape prints as EXCEPTION.
		start.RedirectStandardError = true;
		host = Process.Start(start)!;
		host.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
		host.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
		host.BeginOutputReadLine();
		host.BeginErrorReadLine();
		WaitFor("COM порт");
	}

	static string FindRoot()
	{
		var dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (!File.Exists(Path.Combine(dir.FullName, "TellaTra.slnx"))) dir = dir.Parent!;
		return dir.FullName;
	}

	static string Bin(string project) => Path.Combine(Root, "stubs", project, "bin", Configuration, "net10.0");

	static ProcessStartInfo Start(string project, params string[] args)
	{
		var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
		start.ArgumentList.Add(Path.Combine(Bin(project), project + ".dll"));
		foreach (var arg in args) start.ArgumentList.Add(arg);
		return start;
	}

	/// <summary>Starts the device stand-in and returns its ready line.</summary>
	public string Device(params string[] args)
	{
		var device = Process.Start(Start("Device", args))!;
		devices.Add(device);
		var ready = device.StandardOutput.ReadLineAsync();
		Assert.True(ready.Wait(TimeSpan.FromSeconds(20)), "the device stand-in did not start");
		return ready.Result!;
	}

	/// <summary>Opens a TCP server in the app on a free port and lets the device connect to it.</summary>
	public void ConnectTcp(params string[] options)
	{
		int port = FreePort();
		Send("tap TCP/IP сервер");
		WaitFor("StartServerButton");
		Send($"type Port_Entry {port}");
		Send("tap StartServerButton");
		Device(new[] { "tcp", "127.0.0.1", port.ToString() }.Concat(options).ToArray());
	}

	public static int FreePort()
	{
		var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>Starts the app with the Bluetooth radio naming a device stand-in on a loopback port.</summary>
	public static Session WithBluetoothDevice(out int port, params string[] options)
	{
		port = FreePort();
		var session = new Session("Tordanex-GSM@127.0.0.1:" + port);
		session.Device(new[] { "ble", port.ToString() }.Concat(options).ToArray());
		return session;
	}

	/// <summary>Connects over Bluetooth to the device the radio finds and answers its password prompt.</summary>
	public void ConnectBluetooth(string password)
	{
		Send("tap Bluetooth");
		WaitFor("Picker Device_Picker: *Tordanex-GSM*");
		Send("tap ConnectButton");
		WaitFor("Entry PasswordEntry");
		Send("type PasswordEntry " + password);
	}

	/// <summary>Connects over the COM port to a device stand-in on a pseudo-terminal.</summary>
	public void ConnectComPort(params string[] options)
	{
		Device(new[] { "serial" }.Concat(options).ToArray());
		WaitFor("Tordanex-GSM");
		Send("tap ConnectButton");
	}

	public void Send(string command)
	{
		lock (output) mark = output.Length;
		host.StandardInput.WriteLine(command);
		host.StandardInput.Flush();
	}

	/// <summary>What the app printed since the last command.</summary>
	public string Output
	{
		get { lock (output) return output.ToString(mark, output.Length - mark); }
	}

	/// <summary>All that the app printed.</summary>
	public string Log
	{
		get { lock (output) return output.ToString(); }
	}

	/// <summary>The screen as `show` prints it.</summary>
	public string Show()
	{
		Send("show");
		for (int i = 0; i < 200; i++)
		{
			string text = Output;
			int start = text.IndexOf("=== ");
			int end = text.IndexOf("=== end");
			if (start >= 0 && end > start) return text[start..end];
			Thread.Sleep(25);
		}
		Assert.Fail("the screen did not print; the app printed:\n" + Output);
		return null;
	}

	/// <summary>Shows the screen until it holds every text, and returns it.</summary>
	public string WaitFor(params string[] texts) => WaitUntil(screen => texts.All(screen.Contains), string.Join(", ", texts));

	public string WaitUntil(Func<string, bool> done, string what, int seconds = 20)
	{
		string screen = "";
		var clock = Stopwatch.StartNew();
		while (clock.Elapsed.TotalSeconds < seconds)
		{
			screen = Show();
			if (done(screen)) return screen;
			Thread.Sleep(200);
		}
		Assert.Fail($"the screen never showed {what}:\n{screen}");
		return null;
	}

	/// <summary>Sends a command and waits until the progress popup it opens has closed.</summary>
	public string Done(string command)
	{
		Send(command);
		return WaitUntil(screen => !screen.Contains("--- popup"), "the popup closed after " + command);
	}

	/// <summary>Connects over TCP/IP and waits for the module's settings to load.</summary>
	public static Session Connected(params string[] options)
	{
		var app = new Session();
		app.ConnectTcp(options);
		app.WaitFor("Flyout: GSM терминал");
		app.WaitUntil(screen => !screen.Contains("--- popup"), "the settings loaded");
		return app;
	}

	/// <summary>Waits for an alert and returns its line.</summary>
	public string Alert(string text, int seconds = 20)
	{
		var clock = Stopwatch.StartNew();
		while (clock.Elapsed.TotalSeconds < seconds)
		{
			lock (output)
			{
				var line = output.ToString().Split('\n').LastOrDefault(l => l.StartsWith("ALERT") && l.Contains(text));
				if (line != null) return line;
			}
			Thread.Sleep(100);
		}
		Assert.Fail($"no alert with {text}; the app printed:\n{Output}");
		return null;
	}

	public void Dispose()
	{
		try { host.StandardInput.WriteLine("quit"); host.StandardInput.Close(); } catch (IOException) { }
		if (!host.WaitForExit(5000)) host.Kill(true);
		foreach (var device in devices)
		{
			device.StandardInput.Close();
			if (!device.WaitForExit(5000)) device.Kill(true);
		}
	}
}
