// Stand-in for Plugin.BLE's radio (the package is not served here). The radio is available and on
// only when BLE_PERIPHERAL names a peripheral as <name>@<loopback address>:<port>; a scan finds it,
// connecting opens a TCP socket to it, and its one characteristic carries the socket's bytes:
// a write goes to the socket, each chunk that comes back is a ValueUpdated notification.
using System.Net;
using System.Net.Sockets;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE;

public static class CrossBluetoothLE
{
	static readonly Lazy<IBluetoothLE> current = new(() => new BluetoothLE(Environment.GetEnvironmentVariable("BLE_PERIPHERAL")));

	public static IBluetoothLE Current => current.Value;
}

class BluetoothLE : IBluetoothLE
{
	public BluetoothLE(string? peripheral)
	{
		Peripheral? device = null;
		int at = peripheral?.LastIndexOf('@') ?? -1;
		if (at > 0 && IPEndPoint.TryParse(peripheral![(at + 1)..], out var endPoint))
			device = new Peripheral(peripheral[..at], endPoint);
		IsAvailable = IsOn = device != null;
		Adapter = new Adapter(device);
	}

	// The radio never changes state here.
	public event EventHandler<BluetoothStateChangedArgs>? StateChanged { add { } remove { } }
	public bool IsAvailable { get; }
	public bool IsOn { get; }
	public IAdapter Adapter { get; }
}

class Adapter(Peripheral? peripheral) : IAdapter
{
	CancellationTokenSource? scan;

	public event EventHandler<DeviceEventArgs>? DeviceDiscovered;
	public bool IsScanning => scan != null;
	public int ScanTimeout { get; set; } = 10000;
	public ScanMode ScanMode { get; set; }

	// Completes when the scan ends: after ScanTimeout or StopScanningForDevicesAsync.
	public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		scan = cts;
		try
		{
			await Task.Yield();
			// The device is reported once, right after the scan starts; the library reports it
			// only when the radio actually hears it.
			if (peripheral != null && !cts.IsCancellationRequested)
				DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = peripheral });
			await Task.Delay(ScanTimeout, cts.Token);
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			if (scan == cts) scan = null;
		}
	}

	public Task StopScanningForDevicesAsync()
	{
		scan?.Cancel();
		scan = null;
		return Task.CompletedTask;
	}

	/// <summary>
	/// Ignores connectParameters, which the library passes on to the platform's connect call.
	/// </summary>
	public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
	{
		return ((Peripheral)device).ConnectAsync(cancellationToken);
	}

	public Task DisconnectDeviceAsync(IDevice device)
	{
		((Peripheral)device).Disconnect();
		return Task.CompletedTask;
	}
}

class Peripheral : IDevice
{
	static readonly Guid ServiceId = Guid.Parse("0000FFE0-0000-1000-8000-00805F9B34FB");
	static readonly Guid CharacteristicId = Guid.Parse("0000FFE1-0000-1000-8000-00805F9B34FB");

	readonly IPEndPoint endPoint;
	readonly Characteristic characteristic;
	TcpClient? client;

	public Peripheral(string name, IPEndPoint endPoint)
	{
		Name = name;
		this.endPoint = endPoint;
		characteristic = new Characteristic(CharacteristicId, this);
	}

	public string Name { get; }
	public DeviceState State { get; private set; } = DeviceState.Disconnected;

	public async Task ConnectAsync(CancellationToken cancellationToken)
	{
		var c = new TcpClient(endPoint.AddressFamily);
		try
		{
			await c.ConnectAsync(endPoint, cancellationToken);
		}
		catch (SocketException ex)
		{
			c.Dispose();
			throw new DeviceConnectionException(ex.Message, ex);
		}
		client = c;
		State = DeviceState.Connected;
		_ = Receive(c);
	}

	// Each chunk from the socket is one notification; a closed socket is a lost link.
	async Task Receive(TcpClient c)
	{
		var stream = c.GetStream();
		var buf = new byte[1024];
		try
		{
			int n;
			while ((n = await stream.ReadAsync(buf)) > 0)
				characteristic.Notify(buf[..n]);
		}
		catch (Exception)
		{
		}
		if (client == c) Disconnect();
	}

	public void Disconnect()
	{
		client?.Dispose();
		client = null;
		State = DeviceState.Disconnected;
	}

	public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
	{
		IReadOnlyList<IService> services = [new Service(ServiceId, characteristic)];
		return Task.FromResult(services);
	}

	/// <summary>
	/// Gives back the requested value unchanged; the library gives the MTU the platform actually
	/// agreed, which can be smaller than asked.
	/// </summary>
	public Task<int> RequestMtuAsync(int requestValue) => Task.FromResult(requestValue);

	public Task WriteAsync(byte[] data, CancellationToken cancellationToken)
	{
		if (client == null) throw new InvalidOperationException("Устройство не подключено");
		return client.GetStream().WriteAsync(data, cancellationToken).AsTask();
	}

	class Service(Guid id, ICharacteristic characteristic) : IService
	{
		public Guid Id => id;

		public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync(CancellationToken cancellationToken = default)
		{
			IReadOnlyList<ICharacteristic> list = [characteristic];
			return Task.FromResult(list);
		}
	}

	class Characteristic(Guid id, Peripheral device) : ICharacteristic
	{
		bool updates;

		public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated;
		public string Uuid => id.ToString();
		public CharacteristicPropertyType Properties => CharacteristicPropertyType.Notify | CharacteristicPropertyType.Write;
		public byte[] Value { get; private set; } = [];

		public void Notify(byte[] chunk)
		{
			Value = chunk;
			if (updates) ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
		}

		public async Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
		{
			await device.WriteAsync(data, cancellationToken);
			return 0;
		}

		public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
		{
			updates = true;
			return Task.CompletedTask;
		}

		public Task StopUpdatesAsync(CancellationToken cancellationToken = default)
		{
			updates = false;
			return Task.CompletedTask;
		}
	}
}
