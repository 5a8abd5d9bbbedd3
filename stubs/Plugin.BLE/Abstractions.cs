// Stand-in for Plugin.BLE's abstractions (the package is not served here): only the members that
// the app uses.
namespace Plugin.BLE.Abstractions
{
	public enum DeviceState
	{
		Disconnected,
		Connected,
	}

	[Flags]
	public enum CharacteristicPropertyType
	{
		Write = 8,
		Notify = 16,
		Indicate = 32,
	}

	/// <summary>
	/// Empty in this stub, so a connection takes no options; the library's struct carries
	/// connection settings such as auto-connect.
	/// </summary>
	public struct ConnectParameters
	{
	}
}

namespace Plugin.BLE.Abstractions.Contracts
{
	using Plugin.BLE.Abstractions.EventArgs;

	public enum ScanMode
	{
		LowPower,
	}

	public interface IBluetoothLE
	{
		event EventHandler<BluetoothStateChangedArgs> StateChanged;
		bool IsAvailable { get; }
		bool IsOn { get; }
		IAdapter Adapter { get; }
	}

	public interface IAdapter
	{
		event EventHandler<DeviceEventArgs> DeviceDiscovered;
		bool IsScanning { get; }
		int ScanTimeout { get; set; }
		ScanMode ScanMode { get; set; }
		Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default);
		Task StopScanningForDevicesAsync();
		Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
		Task DisconnectDeviceAsync(IDevice device);
	}

	public interface IDevice
	{
		string Name { get; }
		DeviceState State { get; }
		Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
		Task<int> RequestMtuAsync(int requestValue);
	}

	public interface IService
	{
		Guid Id { get; }
		Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync(CancellationToken cancellationToken = default);
	}

	public interface ICharacteristic
	{
		event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
		string Uuid { get; }
		CharacteristicPropertyType Properties { get; }
		byte[] Value { get; }
		Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
		Task StartUpdatesAsync(CancellationToken cancellationToken = default);
		Task StopUpdatesAsync(CancellationToken cancellationToken = default);
	}
}

namespace Plugin.BLE.Abstractions.EventArgs
{
	using Plugin.BLE.Abstractions.Contracts;

	public class BluetoothStateChangedArgs : System.EventArgs
	{
	}

	public class DeviceEventArgs : System.EventArgs
	{
		public IDevice Device { get; set; } = null!;
	}

	public class CharacteristicUpdatedEventArgs : System.EventArgs
	{
		public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
		{
			Characteristic = characteristic;
		}

		public ICharacteristic Characteristic { get; }
	}
}

namespace Plugin.BLE.Abstractions.Exceptions
{
	public class DeviceConnectionException : Exception
	{
		/// <summary>
		/// Takes only a message here, unlike the library's exception, which also carries the
		/// device's id and name.
		/// </summary>
		public DeviceConnectionException(string message, Exception? inner = null) : base(message, inner)
		{
		}
	}
}
