using TellaTra;
using Xunit;

namespace TellaTra.Tests;

// Strings written into fixed buffers stay inside the length they are given.
public unsafe class ConvertsTests
{
	readonly Converts converts = new();

	[Fact]
	public void AnsiTextLongerThanTheBufferIsCutBeforeItsZero()
	{
		sbyte* buffer = stackalloc sbyte[10];
		for (int i = 0; i < 10; i++) buffer[i] = 0x55;
		converts.GetFixedBytesFromAnsiString("ABCDEFGH", buffer, 6);
		Assert.Equal("ABCDE", converts.GetStringFromFixedBytes(buffer, 6));
		Assert.Equal(0x55, buffer[6]);
	}

	[Fact]
	public void Utf8TextLongerThanTheBufferIsCut()
	{
		byte* buffer = stackalloc byte[20];
		for (int i = 0; i < 20; i++) buffer[i] = 0x55;
		// 12 bytes of Cyrillic text into 8, from index 2
		converts.GetUniFixedBytesFromString("Привет", buffer, 2, 8);
		Assert.Equal("Прив", converts.GetUniStringFromFixedBytes(buffer + 2, 8));
		Assert.Equal(0x55, buffer[10]);
	}
}
