/*
 * Holds the Modbus master's functions handed in by the host, in sync and async forms, and uses
 * them to load the module's register blocks one at a time. Load progress and the outcome are
 * reported through AppShell's static progress-window callbacks. Also writes a string into
 * consecutive registers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorleZo
{
    public class DataManager
    {
        // Функции мастера ModBus, которые передает App.LoadModule
        public delegate int GetStatusTransfer();
        public delegate int ReadHoldingRegS(ushort StartAddress, ushort NumRegs);
        public delegate Task<int> AsyncReadHoldingRegS(CancellationToken token, ushort StartAddress, ushort NumRegs);
        public delegate int ForceSingleReg(ushort Address, ushort Value);
        public delegate Task<int> AsyncForceSingleReg(CancellationToken token, ushort Address, ushort Value);
        public delegate int ForceMultipleReg(ushort StartAddress, ushort NumRegs, ushort[] Values);
        public delegate Task<int> AsyncForceMultipleReg(CancellationToken token, ushort StartAddress, ushort NumRegs, ushort[] Values);

        /// <summary>
        /// Public so other module code, such as the GSM poll loop, calls the master through them. A
        /// result of 1 means success; other values are errors.
        /// </summary>
        public GetStatusTransfer GetStatusTransfer_Handler;
        public ReadHoldingRegS ReadHoldingRegS_Handler;
        public AsyncReadHoldingRegS AsyncReadHoldingRegS_Handler;
        public ForceSingleReg ForceSingleReg_Handler;
        public AsyncForceSingleReg AsyncForceSingleReg_Handler;
        public ForceMultipleReg ForceMultipleReg_Handler;
        public AsyncForceMultipleReg AsyncForceMultipleReg_Handler;

        // Блоки регистров, которые хранит модуль. Читаются по отдельности:
        // на регистры, которых у него нет, устройство отвечает исключением
        private static readonly (ushort Start, ushort Num)[] LoadBlocks =
        {
            (0, 1),         // заводской номер
            (6, 1),         // служебное слово
            (40, 3),        // настройки GSM
            (110, 1),       // настройки устройства
            (250, 11),      // состояние GSM
            (270, 101)      // журнал GSM
        };

        public DataManager(GetStatusTransfer GetStatusTransfer_in, ReadHoldingRegS ReadHoldingRegS_in, ForceSingleReg ForceSingleReg_in, ForceMultipleReg ForceMultipleReg_in,
            AsyncReadHoldingRegS AsyncReadHoldingRegS_in, AsyncForceSingleReg AsyncForceSingleReg_in, AsyncForceMultipleReg AsyncForceMultipleReg_in)
        {
            GetStatusTransfer_Handler = GetStatusTransfer_in;
            ReadHoldingRegS_Handler = ReadHoldingRegS_in;
            ForceSingleReg_Handler = ForceSingleReg_in;
            ForceMultipleReg_Handler = ForceMultipleReg_in;
            AsyncReadHoldingRegS_Handler = AsyncReadHoldingRegS_in;
            AsyncForceSingleReg_Handler = AsyncForceSingleReg_in;
            AsyncForceMultipleReg_Handler = AsyncForceMultipleReg_in;
        }

        //Запись строки в регистры
        public async Task<int> AsyncForceMultipleReg_Str(CancellationToken Ct, ushort StartAddress, string Str)
        {
            // The conversion yields the register words and their count, which is passed as
            // NumRegs. The write's result code is returned unchanged.
            var (DataArray, NumReg) = TellaTra.DataManagerClass.ConvertStringToUInt16Array(Str);
            return (await AsyncForceMultipleReg_Handler(Ct, StartAddress, NumReg, DataArray));
        }

        //Чтение всех настроек устройства с отображением хода загрузки
        public async void OnLoad(CancellationToken token, bool IsFirstLoad)
        {
            // Blocks are read in table order. After each success the progress becomes (i + 1) *
            // 100 / 6, so 16.7 %, 33.3 % and so on up to 100 %.
            for (int i = 0; i < LoadBlocks.Length; i++)
            {
                // Any result other than 1 stops the load at that block and leaves an error in the
                // progress window; later blocks are not read.
                if (await AsyncReadHoldingRegS_Handler(token, LoadBlocks[i].Start, LoadBlocks[i].Num) != 1)
                {
                    AppShell.ShowError("Нет ответа");
                    return;
                }
                AppShell.setProgressInConnectionContent((i + 1) * 100.0 / LoadBlocks.Length);
            }

            // Reached only when all six blocks were read; sets 100 % and closes the window.
            AppShell.ShowOK();
        }
    }
}
