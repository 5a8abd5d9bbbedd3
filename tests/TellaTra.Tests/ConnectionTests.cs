/*
 * Each test starts a Session, drives it with text commands such as "tap" and "type", and waits for
 * given lines of the rendered screen, so a test passes only when the expected text appears.
 * Bluetooth tests build the session with WithBluetoothDevice, which takes extra device arguments
 * such as --password.
 */
using Xunit;

namespace TellaTra.Tests;

// Each link's connect job, from the connection shell to the loaded module's pages.
public class ConnectionTests
{
	const string ModuleMenu = "Flyout: GSM терминал";

	[Fact]
	public void ComPortConnectLoadsTheModule()
	{
		using var app = new Session();
		app.ConnectComPort();
		app.WaitFor(ModuleMenu);
		app.Send("tap Устройство");
		// Baud rates show as bracketed options with the selected one between stars, so 19200 is
		// the value the page holds after the module loads.
		app.WaitFor("Picker BaudRate_Picker: [2400] [4800] [9600] *19200*");
	}

	[Fact]
	public void TcpServerConnectLoadsTheModule()
	{
		using var app = new Session();
		app.ConnectTcp();
		app.WaitFor(ModuleMenu);
	}

	[Fact]
	public void BluetoothConnectAsksThePassword()
	{
		using var app = Session.WithBluetoothDevice(out _);
		app.ConnectBluetooth("1234");
		app.WaitFor(ModuleMenu);
	}

	[Fact]
	public void WrongPasswordIsAskedAgain()
	{
		using var app = Session.WithBluetoothDevice(out _, "--password", "4321");
		app.ConnectBluetooth("1234");
		// A wrong password leaves the module menu unloaded and clears the entry; typing the
		// device's own password then connects.
		app.WaitFor("Label ErrorLabel: ❌ Неверный пароль", "Entry PasswordEntry: ''");
		app.Send("type PasswordEntry 4321");
		app.WaitFor(ModuleMenu);
	}

	[Fact]
	public void BluetoothNotAvailableIsSaid()
	{
		using var app = new Session();
		app.Send("tap Bluetooth");
		var screen = app.WaitFor("Bluetooth не доступен");
		Assert.Contains("Button ConnectButton: ПОДКЛЮЧИТЬ (disabled)", screen);
	}

	[Fact]
	public void DisconnectReturnsToTheConnectionShell()
	{
		using var app = new Session();
		app.ConnectComPort();
		app.WaitFor(ModuleMenu);
		app.Send("tap Отключиться от устройства");
		var screen = app.WaitFor("Flyout: TCP/IP сервер");
		Assert.DoesNotContain(ModuleMenu, screen);
		Assert.DoesNotContain("ALERT", app.Log);
	}
}
