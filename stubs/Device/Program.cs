// Stand-in for the device on its links: a TCP client of the app's server, a pseudo-terminal
// linked as a USB serial port, or a loopback socket for the Bluetooth LE stand-in.
//   Device tcp <host> <port> | serial | ble <port>   [--factory] [--password <p>]
// It prints one "ready ..." line and runs until its stdin closes or it gets SIGTERM/SIGINT.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Device;

var stop = new CancellationTokenSource();
bool factory = false;
string password = "1234";
var a = new List<string>();
for (int i = 0; i < args.Length; i++)
{
	if (args[i] == "--factory") factory = true;
	else if (args[i] == "--password" && i + 1 < args.Length) password = args[++i];
	else a.Add(args[i]);
}
var slave = new Slave(factory, password);

using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
new Thread(() =>
{
	var stdin = Console.OpenStandardInput();
	var b = new byte[256];
	try { while (stdin.Read(b, 0, b.Length) > 0) { } } catch { }
	stop.Cancel();
}) { IsBackground = true }.Start();

Action cleanup = () => { };
try
{
	switch (a.Count > 0 ? a[0] : "")
	{
		case "tcp":
			string host = a[1];
			int port = int.Parse(a[2]);
			Console.WriteLine($"ready tcp {host}:{port}");
			_ = Links.Tcp(host, port, slave, stop.Token);
			break;
		case "serial":
			cleanup = Links.Serial(slave, stop.Token);
			break;
		case "ble":
			var listener = new TcpListener(IPAddress.Loopback, int.Parse(a[1]));
			listener.Start();
			cleanup = listener.Stop;
			Console.WriteLine($"ready ble 127.0.0.1:{a[1]}");
			_ = Links.Ble(listener, slave, stop.Token);
			break;
		default:
			Console.Error.WriteLine("usage: Device tcp <host> <port> | serial | ble <port> [--factory] [--password <p>]");
			return 2;
	}
}
catch (Exception ex)
{
	Console.Error.WriteLine("error: " + ex.Message);
	cleanup();
	return 1;
}

stop.Token.WaitHandle.WaitOne();
cleanup();
return 0;

static class Links
{
	static readonly byte[] Greeting = Encoding.ASCII.GetBytes("TDX-GSM-0001");

	// Answers requests on a stream until it closes.
	static async Task Serve(Stream s, Slave slave, CancellationToken stop)
	{
		var framer = new Framer(slave);
		var buf = new byte[1024];
		try
		{
			int n;
			while ((n = await s.ReadAsync(buf, stop)) > 0)
				foreach (var reply in framer.Feed(buf, n))
					await s.WriteAsync(reply, stop);
		}
		catch (Exception) { }
	}

	// Connects to the app's server (again every 200 ms until it answers), greets it once a
	// connection, then answers; when the connection ends it starts connecting again.
	public static async Task Tcp(string host, int port, Slave slave, CancellationToken stop)
	{
		try
		{
			while (!stop.IsCancellationRequested)
			{
				using var client = new TcpClient();
				try
				{
					await client.ConnectAsync(host, port, stop);
				}
				catch (SocketException)
				{
					await Task.Delay(200, stop);
					continue;
				}
				var s = client.GetStream();
				await s.WriteAsync(Greeting, stop);
				await Serve(s, slave, stop);
			}
		}
		catch (OperationCanceledException) { }
	}

	// Each accepted connection carries raw Modbus bytes both ways.
	public static async Task Ble(TcpListener listener, Slave slave, CancellationToken stop)
	{
		try
		{
			while (true)
			{
				var client = await listener.AcceptTcpClientAsync(stop);
				_ = Task.Run(async () =>
				{
					using (client) await Serve(client.GetStream(), slave, stop);
				});
			}
		}
		catch (Exception) { }
	}

	const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, POLLIN = 1;

	[StructLayout(LayoutKind.Sequential)]
	struct PollFd { public int fd; public short events; public short revents; }

	[DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
	[DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
	[DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
	[DllImport("libc")] static extern IntPtr ptsname(int fd);
	[DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
	[DllImport("libc")] static extern int close(int fd);
	[DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
	[DllImport("libc")] static extern void cfmakeraw(byte[] termios);
	[DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
	[DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
	[DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);
	[DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, nuint nfds, int timeout);

	// Opens a pseudo-terminal in raw mode and links it under /dev/serial/by-id as a USB adapter
	// would be; returns what removes the link and closes it.
	public static Action Serial(Slave slave, CancellationToken stop)
	{
		int master = posix_openpt(O_RDWR | O_NOCTTY);
		if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
			throw new IOException("pseudo-terminal: " + Marshal.GetLastPInvokeErrorMessage());
		string pts = Marshal.PtrToStringAnsi(ptsname(master))!;
		// The slave side stays open here, so the master never reads EIO between the app's opens.
		int slaveFd = open(pts, O_RDWR | O_NOCTTY);
		var t = new byte[128];
		if (slaveFd < 0 || tcgetattr(slaveFd, t) != 0)
			throw new IOException(pts + ": " + Marshal.GetLastPInvokeErrorMessage());
		cfmakeraw(t);
		tcsetattr(slaveFd, TCSANOW, t);

		string link = $"/dev/serial/by-id/usb-Tordanex_Tordanex-GSM_{Environment.ProcessId}-if00";
		Directory.CreateDirectory("/dev/serial/by-id");
		File.CreateSymbolicLink(link, pts);

		new Thread(() =>
		{
			var framer = new Framer(slave);
			var buf = new byte[1024];
			var fds = new[] { new PollFd { fd = master, events = POLLIN } };
			while (!stop.IsCancellationRequested)
			{
				if (poll(fds, 1, 200) <= 0) continue;
				nint n = read(master, buf, buf.Length);
				if (n <= 0) { Thread.Sleep(50); continue; }
				foreach (var reply in framer.Feed(buf, (int)n))
					write(master, reply, reply.Length);
			}
		}) { IsBackground = true }.Start();

		Console.WriteLine($"ready serial {link} {pts}");
		return () =>
		{
			File.Delete(link);
			close(slaveFd);
			close(master);
		};
	}
}
