/*
 * Feeds hand-written Intel HEX text to HexParser.ParseHexToBinary and checks the bytes it returns.
 */
using DorleZo.Models;
using Xunit;

namespace TellaTra.Tests;

public class HexParserTests
{
	static byte[] Parse(string hex) => HexParser.ParseHexToBinary(hex, 0, 0xF800);

	[Fact]
	public void DataRecordsWithGapsFilledAndEndOfFile()
	{
		// Addresses 2 and 3 have no record and come out as 0xFF; in the second case CRLF endings
		// are read and the record after the end-of-file record is dropped.
		Assert.Equal(new byte[] { 0x01, 0x02, 0xFF, 0xFF, 0x05 }, Parse(":020000000102FB\n:01000400 05F6\n:00000001FF\n".Replace(" ", "")));
		Assert.Equal(new byte[] { 0x01, 0x02 }, Parse(":020000000102FB\r\n:00000001FF\r\n:01000400AA51\r\n"));
	}

	[Fact]
	public void ExtendedAddressesMoveTheRecords()
	{
		// Linear 0x0001 << 16 and segment 0x1000 << 4 both put the byte at 0x10000.
		Assert.Equal(0x10001, Parse(":020000040001F9\n:0100000077 88\n:00000001FF\n".Replace(" ", "")).Length);
		Assert.Equal(0x77, Parse(":020000021000EC\n:0100000077 88\n:00000001FF\n".Replace(" ", ""))[0x10000]);
	}

	[Fact]
	public void BadFilesGiveNothing()
	{
		// Checksum 0xFB makes 02+01+02+0xFB sum to zero modulo 256, so 0xFC fails; every faulty
		// file gives an empty array.
		Assert.Empty(Parse(":020000000102FC\n:00000001FF\n"));   // checksum
		Assert.Empty(Parse("020000000102FB\n:00000001FF\n"));    // no colon
		Assert.Empty(Parse(":030000000102FB\n:00000001FF\n"));   // length
		Assert.Empty(Parse(":00000001FF\n"));                    // no data
	}
}
