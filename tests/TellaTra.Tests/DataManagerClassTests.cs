/*
 * Checks string-to-register packing and the service word's bits and code.
 */
using TellaTra;
using Xunit;

namespace TellaTra.Tests;

public class DataManagerClassTests
{
	[Fact]
	public void StringsTakeTwoCharactersARegisterAndEndWithZero()
	{
		var (abc, abcCount) = DataManagerClass.ConvertStringToUInt16Array("ABC");
		// 'A' and 'B' share 0x4142 high byte first, 'C' pads out to 0x4300, and a zero register
		// ends even an empty string.
		Assert.Equal(new ushort[] { 0x4142, 0x4300, 0 }, abc);
		Assert.Equal(3, abcCount);
		var (empty, emptyCount) = DataManagerClass.ConvertStringToUInt16Array("");
		Assert.Equal(new ushort[] { 0 }, empty);
		Assert.Equal(1, emptyCount);
	}

	[Fact]
	public void ServiceWordBitsAndCode()
	{
		var word = new DataManagerClass.ServiceCommand { Flags = 0x0A };
		Assert.True(word.IsCanReadAndWriteFromBluetooth);
		Assert.False(word.IsWriteOptions);
		Assert.True(word.IsWriteZavNomer);

		word.CodeWriteInMK = 0x15;
		// Code 0x15 adds 0x50 to 0x0A; clearing the Bluetooth flag then drops bit 0x02, giving
		// 0x58.
		Assert.Equal(0x5A, word.Flags);
		word.IsCanReadAndWriteFromBluetooth = false;
		Assert.Equal(0x58, word.Flags);
	}
}
