using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TellaTra
{
    public class CRCclass
    {
        public enum InitialCrcValue { Zeros = 0x0000, NonZero1 = 0xffff, NonZero2 = 0x1D0F }
        /// <summary>
        /// 0x1021 is the CRC-16-CCITT polynomial; the table is MSB-first with no reflection and no
        /// final XOR.
        /// </summary>
        private const ushort poly = 0x1021;

        ushort[] table = new ushort[256];
        ushort initialValue = 0;



        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="initialValue">тип: InitialCrcValue.Zeros,InitialCrcValue.NonZero1, InitialCrcValue.NonZero2(Определяет расчетное значение)</param>
        public CRCclass(InitialCrcValue initialValue)
        {

            this.initialValue = (ushort)initialValue;

            ushort temp, a;
            for (int i = 0; i < table.Length; i++)
            {
                temp = 0;
                // Each table entry is the CRC of a single byte i shifted into the top 8 bits, run
                // through 8 polynomial steps.
                a = (ushort)(i << 8);
                for (int j = 0; j < 8; j++)
                {
                    if (((temp ^ a) & 0x8000) != 0)
                        temp = (ushort)((temp << 1) ^ poly);
                    else
                        temp <<= 1;

                    a <<= 1;
                }
                table[i] = temp;
            }
        }
        /// <summary>
        /// Reads len raw bytes from the pinned object; len must not go past its size.
        /// </summary>
        unsafe public UInt16 ComputeChecksum_structures(object structura, int len)
        {
            GCHandle h = GCHandle.Alloc(structura, GCHandleType.Pinned);
            IntPtr ptr = h.AddrOfPinnedObject();

            ushort crc = initialValue;

            for (int i = 0; i < len; i++)
            {
                byte b = ((byte*)ptr)[i];
                // The high byte of crc, XORed with the next input byte, picks the table entry; the
                // low byte shifts up.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & b))]);
            }
            h.Free();
            return crc;
        }

        public UInt16 ComputeChecksum(byte[] bytes, int len)
        {
            ushort crc = initialValue;

            for (int i = 0; i < len; ++i)
            {
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }
        /// <summary>
        /// Covers bytes offset to offset+len-1.
        /// </summary>
        public UInt16 ComputeChecksum(byte[] bytes, int len, int offset)
        {
            ushort crc = initialValue;

            for (int i = offset; i < offset + len; ++i)
            {
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }


        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            // BitConverter gives host byte order, which is little-endian on the usual platforms,
            // so the low byte comes first.
            return BitConverter.GetBytes(this.ComputeChecksum(bytes, bytes.Length));
        }
        //версия MD5
        public byte[] ComputeMD5Checksum(string FilePath)
        {

            using (FileStream fs = File.OpenRead(FilePath))
            {

                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

                byte[] fileData = new byte[fs.Length];
                // A single Read may return fewer bytes than requested; rsize is not checked.
                int rsize = fs.Read(fileData, 0, (int)fs.Length);

                return (md5.ComputeHash(fileData));
            }
        }
    }
}
