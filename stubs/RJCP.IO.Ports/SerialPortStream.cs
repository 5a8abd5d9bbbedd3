// Stand-in for the RJCP.IO.Ports package (not served here): only the port listing that
// ComPortPage uses, read from this machine: System.IO.Ports' port names and each link under
// /dev/serial/by-id, as a USB serial adapter shows there.
namespace RJCP.IO.Ports;

public class PortDescription
{
	public PortDescription(string port, string description)
	{
		Port = port;
		Description = description;
	}

	public string Port { get; }

	public string Description { get; }
}

public class SerialPortStream
{
	const string ByIdFolder = "/dev/serial/by-id";

	public static PortDescription[] GetPortDescriptions()
	{
		var ports = System.IO.Ports.SerialPort.GetPortNames().Select(name => new PortDescription(name, name)).ToList();
		if (Directory.Exists(ByIdFolder))
		{
			foreach (string link in Directory.GetFiles(ByIdFolder).Order())
			{
				var target = new FileInfo(link).ResolveLinkTarget(true);
				if (target != null && target.Exists)
					ports.Add(new PortDescription(target.FullName, Path.GetFileName(link)));
			}
		}
		return ports.ToArray();
	}
}
