using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System.Threading.Tasks;

namespace TellaTra;

public static class PermissionsService
{
	/// <summary>
	/// Non-Android platforms return true without asking. On Android the status is read again after
	/// the request, so false means permission is still not granted.
	/// </summary>
	public static async Task<bool> RequestBluetoothPermissions()
	{
		// Для Windows/iOS (если они появятся) запросы обычно не требуются.
		if (DeviceInfo.Platform != DevicePlatform.Android)
		{
			return true;
		}

		// Проверяем статус разрешения на Bluetooth
		var status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();

		// Если разрешения нет, запрашиваем его
		if (status != PermissionStatus.Granted)
		{
			await Permissions.RequestAsync<Permissions.Bluetooth>();
		}

		// Проверяем еще раз после запроса
		if (await Permissions.CheckStatusAsync<Permissions.Bluetooth>() == PermissionStatus.Granted)
		{
			return true;
		}

		// Пользователь отказал
		return false;
	}
}
