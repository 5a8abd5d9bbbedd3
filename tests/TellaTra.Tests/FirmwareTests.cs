/*
 * Each test builds a HEX file in the temp folder, walks the app's Production page through picking
 * and confirming it, then waits for the alert or labels that end the upload. Sessions start with
 * --factory, without which the Production page is not offered.
 */
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace TellaTra.Tests;

// Firmware upload on the Production page, from a HEX file the user gives.
public class FirmwareTests
{
	/// <summary>Writes an Intel HEX file of data records of 16 bytes and returns its path.</summary>
	static string HexFile(params (int Address, byte[] Data)[] blocks)
	{
		var hex = new StringBuilder();
		foreach (var (address, data) in blocks)
		{
			for (int i = 0; i < data.Length; i += 16)
			{
				// A record is length, address high and low, type 0, then up to 16 data bytes; only
				// the low 16 bits of the address are kept. For 1001 bytes that is 62 full records
				// and a last one of 9.
				var record = new List<byte> { (byte)Math.Min(16, data.Length - i), (byte)((address + i) >> 8), (byte)(address + i), 0 };
				record.AddRange(data.Skip(i).Take(16));
				// The checksum is the two's complement of the byte sum, so all of the record's
				// bytes add to zero modulo 256.
				record.Add((byte)-record.Sum(b => b));
				hex.Append(':').Append(Convert.ToHexString(record.ToArray())).Append('\n');
			}
		}
		// End-of-file record, with no data.
		hex.Append(":00000001FF\n");
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex");
		File.WriteAllText(path, hex.ToString());
		return path;
	}

	/// <summary>
	/// Byte i is i*7 modulo 256, so the image is not one repeated value.
	/// </summary>
	static byte[] Image(int size) => Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();

	static void PickAndStart(Session app, string path, int size)
	{
		app.Send("tap Производство");
		app.WaitFor("Button SelectFirmwareButton");
		app.Send("tap SelectFirmwareButton");
		app.Send("file " + path);
		app.WaitFor($"Файл готов: {size} байт");
		app.Send("tap StartFirmwareButton");
		app.Alert("Подтверждение");
		app.Send("answer Да");
	}

	[Fact]
	public void UploadSucceeds()
	{
		using var app = Session.Connected("--factory");
		PickAndStart(app, HexFile((0, Image(1001))), 1001);
		app.Alert("Прошивка успешно обновлена", 40);
	}

	[Fact]
	public void CrcMismatchIsReported()
	{
		// Over Bluetooth the device takes a second connection: there the test spoils the CRC
		// the app wrote, as a corrupted transfer would.
		using var app = Session.WithBluetoothDevice(out int port, "--factory");
		app.ConnectBluetooth("1234");
		app.WaitFor("Flyout: Производство");
		app.WaitUntil(screen => !screen.Contains("--- popup"), "the settings loaded");
		PickAndStart(app, HexFile((0, Image(2600))), 2600);
		app.WaitUntil(screen => screen.Contains("Загрузка... "), "the upload running");

		using var client = new TcpClient("127.0.0.1", port);
		// Function 6 writes 0x1234 to register 405 (bytes 1 and 0x95) of device 1; the CRC follows
		// low byte first, and the device's 8-byte echo is read before the app is watched.
		var frame = new byte[] { 1, 6, 405 >> 8, 405 & 0xFF, 0x12, 0x34 };
		ushort crc = ModBusRTU_Master.Crc16(frame, frame.Length);
		client.GetStream().Write(frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray());
		Assert.Equal(8, client.GetStream().Read(new byte[8], 0, 8));

		app.Alert("CRC не совпадает", 40);
	}

	[Fact]
	public void ImagePast62KbIsRefusedAndCancelStopsTheUpload()
	{
		using var app = Session.Connected("--factory");
		app.Send("tap Производство");
		app.WaitFor("Button SelectFirmwareButton");
		app.Send("tap SelectFirmwareButton");
		// The second byte at 0xF800 makes the image 0xF801 bytes long, one past 62 KB (63488).
		app.Send("file " + HexFile((0, new byte[] { 1 }), (0xF800, new byte[] { 2 })));
		app.Alert("Размер прошивки превышает 62 КБ");
		app.Send("answer OK");
		Assert.Contains("Button StartFirmwareButton: Загрузить прошивку (disabled)", app.Show());

		PickAndStart(app, HexFile((0, Image(20000))), 20000);
		app.WaitUntil(screen => screen.Contains("Загрузка... "), "the upload running");
		app.Send("tap CancelFirmwareButton");
		// A cancel that meets a packet on its way ends that write without an answer.
		Thread.Sleep(500);
		if (app.Output.Contains("ALERT Ошибка: Нет ответа")) app.Send("answer OK");
		var screen = app.WaitFor("Label FirmwareStatus_Label: Загрузка отменена", "Button StartFirmwareButton: Загрузить прошивку\n");
		Assert.Contains("ProgressBar FirmwareProgress_Bar: 0%", screen);
		// After the cancel settles, neither a success nor a failure alert may follow.
		Thread.Sleep(1500);
		Assert.DoesNotContain("ALERT Готово", app.Log);
		Assert.DoesNotContain("ALERT Ошибка обновления", app.Log);
	}
}
