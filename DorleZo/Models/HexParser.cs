using System;
using System.Collections.Generic;

namespace DorleZo.Models
{
    public static class HexParser
    {
        /// <summary>
        /// Разбор файла Intel HEX в образ прошивки
        /// </summary>
        /// <param name="hex">Текст файла</param>
        /// <param name="baseAddress">Адрес, с которого начинается образ</param>
        /// <param name="maxSize">Предельный размер образа; образ не обрезается, размер проверяет вызывающий</param>
        /// <returns>Образ от baseAddress до последнего записанного байта, пропуски заполнены 0xFF; пустой массив для ошибочного файла</returns>
        public static byte[] ParseHexToBinary(string hex, uint baseAddress, uint maxSize)
        {
            var records = new List<(long Offset, byte[] Data)>();
            long upperAddress = 0;      // Адрес из записей 02 (сегмент) и 04 (линейный)
            long imageSize = 0;

            foreach (string rawLine in hex.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0) continue;

                // :LLAAAATT[DD...]CC
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0) return Array.Empty<byte>();
                byte[] bytes;
                try
                {
                    bytes = Convert.FromHexString(line.Substring(1));
                }
                catch (FormatException)
                {
                    return Array.Empty<byte>();
                }
                if (bytes.Length != bytes[0] + 5) return Array.Empty<byte>();

                // Сумма всех байтов записи вместе с контрольной равна нулю
                byte sum = 0;
                foreach (byte b in bytes) sum += b;
                if (sum != 0) return Array.Empty<byte>();

                int address = (bytes[1] << 8) | bytes[2];
                byte[] data = bytes[4..^1];

                switch (bytes[3])
                {
                    case 0x00:  // данные
                        long offset = upperAddress + address - baseAddress;
                        if (offset < 0) return Array.Empty<byte>();
                        records.Add((offset, data));
                        imageSize = Math.Max(imageSize, offset + data.Length);
                        break;
                    case 0x01:  // конец файла
                        return BuildImage(records, imageSize);
                    case 0x02:  // расширенный адрес сегмента
                        if (data.Length != 2) return Array.Empty<byte>();
                        upperAddress = ((data[0] << 8) | data[1]) << 4;
                        break;
                    case 0x04:  // расширенный линейный адрес
                        if (data.Length != 2) return Array.Empty<byte>();
                        upperAddress = (long)((data[0] << 8) | data[1]) << 16;
                        break;
                    case 0x03:  // адрес старта (не нужен)
                    case 0x05:
                        break;
                    default:
                        return Array.Empty<byte>();
                }
            }

            return BuildImage(records, imageSize);
        }

        private static byte[] BuildImage(List<(long Offset, byte[] Data)> records, long imageSize)
        {
            if (imageSize == 0) return Array.Empty<byte>();

            byte[] image = new byte[imageSize];
            Array.Fill(image, (byte)0xFF);
            foreach (var (offset, data) in records)
                data.CopyTo(image, offset);
            return image;
        }
    }
}
