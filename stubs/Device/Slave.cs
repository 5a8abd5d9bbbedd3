// Stand-in for the device: its registers and what it does with them, as a Modbus RTU slave at
// address 1 (functions 03, 06, 16).
using System.Text;

namespace Device;

public class Slave
{
	public const byte Address = 1;
	const int LogSize = 198;

	readonly object sync = new();
	readonly ushort[] regs = new ushort[420];
	readonly string password;
	readonly List<byte> firmware = new();

	public Slave(bool factory, string password)
	{
		this.password = password;
		// Service word: bit 3 in factory mode, bit 1 once a password is accepted.
		regs[6] = (ushort)(factory ? 8 : 0);
		ResetSettings();
		regs[1] = 1;                       // протокол
		regs[250] = 9;                     // GSM_NowMode: ожидание
		regs[251] = 1;                     // AT OK
		regs[252] = 1;                     // SIM
		regs[253] = 1;                     // CREG
		regs[257] = 87;                    // CBC, %
		regs[258] = 64;                    // CSQ, %
		uint balance = BitConverter.SingleToUInt32Bits(152.50f);
		regs[259] = (ushort)balance;       // младшее слово первым
		regs[260] = (ushort)(balance >> 16);
	}

	void ResetSettings()
	{
		regs[0] = 1001;
		Array.Clear(regs, 21, 19);
		regs[40] = 1;
		regs[41] = 1;
		regs[42] = 2;
		regs[110] = 3;
	}

	static bool Has(int reg) =>
		reg is 0 or 1 or 6 or (>= 21 and <= 42) or 110 or (>= 230 and <= 260) or (>= 270 and <= 370) or (>= 400 and <= 419);

	static bool HasAll(int start, int count)
	{
		for (int r = start; r < start + count; r++)
			if (!Has(r)) return false;
		return true;
	}

	/// <summary>Answers one whole frame (CRC included); null when the frame is not answered.</summary>
	public byte[]? Handle(byte[] f)
	{
		if (f[0] != Address || Crc(f, f.Length - 2) != (f[^2] | f[^1] << 8)) return null;
		byte fn = f[1];
		int start = f[2] << 8 | f[3];
		lock (sync)
		{
			switch (fn)
			{
				case 3:
				{
					int count = f[4] << 8 | f[5];
					if (!HasAll(start, count)) return Exception(fn, 2);
					var r = new byte[3 + count * 2];
					r[0] = Address; r[1] = fn; r[2] = (byte)(count * 2);
					for (int i = 0; i < count; i++)
					{
						r[3 + i * 2] = (byte)(regs[start + i] >> 8);
						r[4 + i * 2] = (byte)regs[start + i];
					}
					// A read that includes LogLen hands the log over: the count starts again.
					if (start <= 270 && start + count > 270) regs[270] = 0;
					return WithCrc(r);
				}
				case 6:
				{
					if (!Has(start)) return Exception(fn, 2);
					Write(start, (ushort)(f[4] << 8 | f[5]));
					return WithCrc(f[..6]);
				}
				case 16:
				{
					int count = f[4] << 8 | f[5];
					if (f[6] != count * 2) return null;
					if (!HasAll(start, count)) return Exception(fn, 2);
					for (int i = 0; i < count; i++)
						Write(start + i, (ushort)(f[7 + i * 2] << 8 | f[8 + i * 2]));
					return WithCrc(f[..6]);
				}
			}
		}
		return null;
	}

	void Write(int reg, ushort value)
	{
		if (reg == 6)
			Command(value);
		else if (reg == 400)
			Firmware(value);
		else
		{
			regs[reg] = value;
			if (reg >= 407 && regs[400] == 2)
			{
				uint size = (uint)(regs[401] | regs[402] << 16);
				foreach (byte b in new[] { (byte)value, (byte)(value >> 8) })
					if (firmware.Count < size) firmware.Add(b);
				regs[403] = (ushort)firmware.Count;
				regs[404] = (ushort)(firmware.Count >> 16);
			}
		}
	}

	void Command(ushort cmd)
	{
		switch (cmd)
		{
			case 90:
				if (ReadString(21, 19) == password) regs[6] |= 2;
				else regs[6] = (ushort)(regs[6] & ~2);
				break;
			case 56:
				ResetSettings();
				break;
			case 80:
				regs[250] = 8;
				regs[254] = 1;
				Log("AT+CIPSTART=\"TCP\",\"127.0.0.1\",\"5000\"\r\nOK\r\nCONNECT OK\r\n");
				break;
			case 81:
				regs[250] = 9;
				regs[254] = 0;
				Log("AT+CIPCLOSE\r\nCLOSE OK\r\n");
				break;
			case 82:
				Log("AT+CMGS=\"" + ReadString(230, 20) + "\"\r\n+CMGS: 1\r\nOK\r\n");
				break;
		}
	}

	void Firmware(ushort cmd)
	{
		switch (cmd)
		{
			case 1:
				firmware.Clear();
				regs[400] = 2;
				regs[403] = regs[404] = regs[406] = 0;
				break;
			case 3:
				uint size = (uint)(regs[401] | regs[402] << 16);
				if (firmware.Count != size) { regs[400] = 5; regs[406] = 2; }
				else if (Ccitt(firmware) != regs[405]) { regs[400] = 5; regs[406] = 3; }
				else regs[400] = 4;
				break;
			case 6:
				regs[400] = 0;
				break;
		}
	}

	// Two characters a register, the first in the high byte, up to a zero.
	string ReadString(int start, int count)
	{
		var sb = new StringBuilder();
		for (int i = 0; i < count * 2; i++)
		{
			ushort v = regs[start + i / 2];
			char c = (char)(i % 2 == 0 ? v >> 8 : v & 0xFF);
			if (c == 0) break;
			sb.Append(c);
		}
		return sb.ToString();
	}

	// The log ring: LogStart (271) is where the next byte goes, LogLen (270) the bytes since the
	// last read; byte i sits in register 272 + i/2, the even one in the low byte.
	void Log(string text)
	{
		foreach (byte b in Encoding.ASCII.GetBytes(text))
		{
			int pos = regs[271];
			int reg = 272 + pos / 2;
			regs[reg] = pos % 2 == 0 ? (ushort)(regs[reg] & 0xFF00 | b) : (ushort)(regs[reg] & 0x00FF | b << 8);
			regs[271] = (ushort)((pos + 1) % LogSize);
			if (regs[270] < LogSize) regs[270]++;
		}
	}

	byte[] Exception(byte fn, byte code) => WithCrc(new byte[] { Address, (byte)(fn | 0x80), code });

	static byte[] WithCrc(byte[] body)
	{
		ushort crc = Crc(body, body.Length);
		return [.. body, (byte)crc, (byte)(crc >> 8)];
	}

	// CRC-16 Modbus: polynomial 0xA001 reflected, initial 0xFFFF.
	public static ushort Crc(byte[] data, int len)
	{
		ushort crc = 0xFFFF;
		for (int i = 0; i < len; i++)
		{
			crc ^= data[i];
			for (int j = 0; j < 8; j++)
				crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
		}
		return crc;
	}

	// CRC-16 CCITT: polynomial 0x1021, MSB first, initial 0, no final xor.
	static ushort Ccitt(List<byte> data)
	{
		ushort crc = 0;
		foreach (byte b in data)
		{
			crc ^= (ushort)(b << 8);
			for (int j = 0; j < 8; j++)
				crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x1021) : (ushort)(crc << 1);
		}
		return crc;
	}
}

/// <summary>Puts requests together from the chunks one connection brings.</summary>
public class Framer(Slave slave)
{
	readonly List<byte> buf = new();

	/// <summary>Takes a chunk; returns the replies to the requests it completed.</summary>
	public List<byte[]> Feed(byte[] data, int n)
	{
		var replies = new List<byte[]>();
		buf.AddRange(data.AsSpan(0, n).ToArray());
		while (buf.Count >= 2)
		{
			int len;
			if (buf[1] is 3 or 6) len = 8;
			else if (buf[1] == 16)
			{
				if (buf.Count < 7) break;
				len = 9 + buf[6];
			}
			else { buf.Clear(); break; }
			if (buf.Count < len) break;
			var frame = buf.GetRange(0, len).ToArray();
			buf.RemoveRange(0, len);
			var reply = slave.Handle(frame);
			if (reply != null) replies.Add(reply);
		}
		return replies;
	}
}
