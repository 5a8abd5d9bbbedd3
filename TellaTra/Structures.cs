/*
 * A byte-packed, sequentially laid out identification struct, whose one field AppShell.SetRegister
 * fills.
 */
using System;
using System.Runtime.InteropServices;

namespace TellaTra
{
    public static class Structures
    {
        // Информация об устройстве
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IdentificationTable
        {
            public UInt16 SerialNumber;      // Заводской номер (регистр 0)
        }
    }
}
