/*
 * Each test opens a connected session, goes to one module page, changes values and checks them by
 * reading the screen back, so a save and a later update make a round trip through the device.
 */
using Xunit;

namespace TellaTra.Tests;

// The module's page jobs, connected to the device stand-in.
public class ModuleTests
{
	[Fact]
	public void SettingsLoadAfterConnectAndProductionStaysHidden()
	{
		using var app = Session.Connected();
		app.Send("tap GSM модем");
		var screen = app.WaitFor("Switch switch_GSM_Switch: on", "Switch GSM_wait_Switch: on", "Picker GSM_timeconnect_Picker: [0] [1] *2*");
		// Without --factory the Production page is not offered; the --factory session below
		// reaches it.
		Assert.DoesNotContain("Flyout: Производство", screen);
	}

	[Fact]
	public void DeviceOptionsSaveAndUpdate()
	{
		using var app = Session.Connected();
		app.Send("tap Устройство");
		app.WaitFor("*19200*");
		app.Send("pick BaudRate_Picker 115200");
		app.Done("tap Сохранить");
		app.Send("pick BaudRate_Picker 2400");
		// Picking 2400 before Update and seeing 115200 again shows that Update reloaded the saved
		// value rather than keeping the picker's.
		app.Done("tap Обновить");
		app.WaitFor("*115200*");
	}

	[Fact]
	public void GsmOptionsSaveAndUpdate()
	{
		using var app = Session.Connected();
		app.Send("tap GSM модем");
		app.WaitFor("*2*");
		app.Send("toggle GSM_wait_Switch");
		app.Send("pick GSM_timeconnect_Picker 4");
		app.Done("tap Сохранить");
		app.Send("toggle GSM_wait_Switch");
		app.Send("pick GSM_timeconnect_Picker 0");
		app.Done("tap Обновить");
		app.WaitFor("Switch GSM_wait_Switch: off", "*4*");
	}

	/// <summary>
	/// Splitting on part gives one piece more than there are matches: "a X b X" splits into three
	/// pieces, so the count is 2.
	/// </summary>
	static int Count(string text, string part) => text.Split(part).Length - 1;

	[Fact]
	public void GsmTerminalShowsStatusAndLogAndSendsCommands()
	{
		using var app = Session.Connected();
		app.Send("tap GSM терминал");
		app.WaitFor("Статус: ожидание звонков и смс", "Уровень сигнала: 64 %", "Баланс: 152.5 руб", "CheckBox GSM_state_CREG: checked");

		app.Send("tap MakeConnectionToServerButton");
		app.WaitFor("подключен к основному серверу", "CheckBox GSM_state_Server_connect: checked", "CONNECT OK");
		app.Send("tap MakeStopConnectionToServerButton");
		app.WaitFor("Статус: ожидание звонков и смс", "CLOSE OK");

		app.Send("type SendSMStextBox 916123456");
		app.Send("tap SendSMSbutton");
		// Nine digits bring this alert; ten digits are sent.
		app.Alert("Номер телефона должен состоять из 10 цифр");
		app.Send("answer OK");
		app.Send("type SendSMStextBox 9161234567");
		app.Send("tap SendSMSbutton");
		app.WaitFor("9161234567", "+CMGS");

		// More than the 198 bytes of the device's log ring: the log goes on across its end.
		app.Send("tap MakeConnectionToServerButton");
		app.WaitUntil(screen => Count(screen, "CONNECT OK") == 2, "a second connect");
		app.Send("tap MakeStopConnectionToServerButton");
		app.WaitUntil(screen => Count(screen, "CLOSE OK") == 2, "a second stop");
		app.Send("tap MakeConnectionToServerButton");
		var screen = app.WaitUntil(screen => Count(screen, "CONNECT OK") == 3, "a third connect");
		// Once the log has gone past the ring's end, the first line of the terminal text must hold
		// no '['.
		Assert.DoesNotContain("[", screen.Split("Label Terminal_text:")[1].Split('\n')[0]);
	}

	[Fact]
	public void ProductionSerialNumberAndFactoryReset()
	{
		using var app = Session.Connected("--factory");
		app.Send("tap Производство");
		app.WaitFor("Entry SerialNumber_Entry: '1001'");
		app.Send("type SerialNumber_Entry 4321");
		app.Done("tap Сохранить");
		app.Send("type SerialNumber_Entry 70000");
		app.Send("tap Сохранить");
		// Neither 70000 nor abc brings up the popup, and the Update below shows that 4321 is still
		// stored.
		Assert.DoesNotContain("--- popup", app.Show());
		app.Send("type SerialNumber_Entry abc");
		app.Send("tap Сохранить");
		Assert.DoesNotContain("--- popup", app.Show());
		app.Send("type SerialNumber_Entry 1");
		app.Done("tap Обновить");
		app.WaitFor("'4321'");

		// Factory reset brings the serial number back to 1001 with no exception in the log.
		app.Done("tap Сброс к заводским");
		app.WaitFor("Entry SerialNumber_Entry: '1001'");
		Assert.DoesNotContain("EXCEPTION", app.Log);
	}
}
