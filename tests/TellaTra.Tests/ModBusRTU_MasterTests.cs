/*
 * Each test starts one request on a master for device 1, waits until its frame reaches the sent
 * list, then feeds reply bytes to readAnswer as the link would and checks the awaited result.
 * Registers the master sets and error codes it reports collect in the registers and errors lists,
 * which the tests compare once the request ends.
 */
using TellaTra;
using Xunit;

namespace TellaTra.Tests;

// The master's rules against frames built here: a link that records what is sent and hands
// back the bytes a test chooses.
public class ModBusRTU_MasterTests
{
	readonly List<byte[]> sent = new();
	readonly List<(ushort, ushort)> registers = new();
	readonly List<int> errors = new();
	readonly ModBusRTU_Master master;

	public ModBusRTU_MasterTests()
	{
		master = new ModBusRTU_Master(1, (data, token) => { sent.Add(data); return Task.CompletedTask; }, (a, v) => registers.Add((a, v)), new CancellationTokenSource(), errors.Add);
	}

	static byte[] WithCrc(params byte[] frame)
	{
		ushort crc = ModBusRTU_Master.Crc16(frame, frame.Length);
		// The CRC goes after the frame low byte first, the Modbus RTU order.
		return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
	}

	/// <summary>
	/// Chunks go in only after the request's frame is sent, so the reply always follows its
	/// request.
	/// </summary>
	async Task<int> Answer(Task<int> request, params byte[][] chunks)
	{
		while (sent.Count == 0) await Task.Delay(1);
		foreach (var chunk in chunks) master.readAnswer(chunk, chunk.Length);
		return await request;
	}

	[Fact]
	public async Task EachFunctionSendsItsRequestWithTheModbusCrc()
	{
		var read = master.AsyncReadHoldingRegS(default, 0, 10);
		// Byte count 20 is ten registers of two bytes each; a result of 1 means success, as in
		// each call here.
		Assert.Equal(1, await Answer(read, WithCrc(1, 3, 20, 0, 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0, 7, 0, 8, 0, 9, 0, 10)));
		Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 10, 0xC5, 0xCD }, sent[0]);

		sent.Clear();
		var single = master.AsyncForceSingleReg(default, 1, 3);
		Assert.Equal(1, await Answer(single, WithCrc(1, 6, 0, 1, 0, 3)));
		Assert.Equal(new byte[] { 1, 6, 0, 1, 0, 3, 0x98, 0x0B }, sent[0]);

		sent.Clear();
		var multiple = master.AsyncForceMultipleReg(default, 21, 2, new ushort[] { 0x3132, 0x3300 });
		Assert.Equal(1, await Answer(multiple, WithCrc(1, 16, 0, 21, 0, 2)));
		// Two registers make a byte count of 4, and each register is sent high byte first.
		Assert.Equal(WithCrc(1, 16, 0, 21, 0, 2, 4, 0x31, 0x32, 0x33, 0), sent[0]);
		Assert.Empty(errors);
	}

	[Fact]
	public async Task ReadReplySplitInTwoReachesSetRegAndTheAnswer()
	{
		var reply = WithCrc(1, 3, 4, 0x12, 0x34, 0, 9);
		var read = master.AsyncReadHoldingRegS(default, 40, 2);
		while (sent.Count == 0) await Task.Delay(1);

		var first = master.readAnswer(reply[..3], 3);
		// Three bytes are not yet a whole reply, so readAnswer reports ERROR and sets no register.
		Assert.Equal(DataManagerClass.Command_MB.ERROR, first.Command);
		Assert.Empty(registers);
		var last = master.readAnswer(reply[3..], reply.Length - 3);

		Assert.Equal(1, await read);
		// Registers 40 and 41 get 0x1234 and 9 from the reply's data bytes.
		Assert.Equal(new[] { ((ushort)40, (ushort)0x1234), ((ushort)41, (ushort)9) }, registers);
		Assert.Equal(DataManagerClass.Command_MB.READ_REGS, last.Command);
		Assert.Equal(40, last.StartAddress);
		Assert.Equal(2, last.NumRegs);
	}

	[Fact]
	public async Task BadCrcIsReportedAndNoRegisterIsSet()
	{
		var reply = WithCrc(1, 3, 2, 0, 1);
		reply[^1] ^= 0xFF;
		Assert.Equal(ModBusRTU_Master.ReadError.Crc16, await Answer(master.AsyncReadHoldingRegS(default, 1, 1), reply));
		Assert.Equal(new[] { ModBusRTU_Master.ReadError.Crc16 }, errors);
		Assert.Empty(registers);
	}

	[Fact]
	public async Task ExceptionReplyGivesItsCode()
	{
		// Function 0x83 is read 0x03 with the 0x80 exception bit; its code 2 reaches the error
		// callback.
		Assert.Equal(ModBusRTU_Master.ReadError.Exception, await Answer(master.AsyncReadHoldingRegS(default, 2, 1), WithCrc(1, 0x83, 2)));
		Assert.Equal(new[] { 2 }, errors);
	}

	[Fact]
	public async Task NoReplyTimesOut()
	{
		Assert.Equal(ModBusRTU_Master.ReadError.TimeOut, await master.AsyncReadHoldingRegS(default, 1, 1));
		Assert.Equal(new[] { ModBusRTU_Master.ReadError.TimeOut }, errors);
		Assert.Equal(ModBusRTU_Master.ReadError.TimeOut, master.GetStatusTransfer());
	}
}
