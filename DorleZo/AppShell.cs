/*
 * Module shell that ties device registers to pages. The host passes in the Modbus master's
 * functions and the progress-window callbacks, which are kept in static fields so pages and
 * DataManager can reach them without a reference. CreateForm shows the shell, starts the GSM poll
 * loop and reads every register block. Each incoming value goes through SetRegister into the
 * device data objects, then GetAnswer refreshes the pages whose range arrived. CleanupModule stops
 * polling and clears all static state before the module is unloaded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using DorleZo.ViewModels;
using DorleZo.Views;
using TellaTra;

namespace DorleZo
{
    public partial class AppShell
    {
        #region "Делегаты связи с основной программой"
        public delegate void CloseConnect();                                                    // Закрытие соединения с устройством
        public delegate void SetMessageInConnectionContent(string Message);                     // Сообщение в окне хода операции
        public delegate void SetProgressInConnectionContent(double progress);                   // Прогресс в окне хода операции, %
        public delegate void SetButtonTextInConnectionContent(string Message);                  // Текст кнопки окна хода операции
        public delegate void CloseConnectionContent(int TimeInMs);                              // Закрытие окна хода операции через время
        public delegate CancellationTokenSource OpenConnectionContent(Page contentPage, string Message); // Открытие окна хода операции
        public delegate void SetWindowTypeContent(string TypeWindow);                           // Вид окна хода операции
        public delegate Task<(string, int)> PasswordContent(bool IsResetError);                 // Запрос пароля
        #endregion

        #region "Глобальные переменные модуля"
        /// <summary>
        /// Set by the constructor and cleared by CleanupModule, so only the latest shell instance
        /// is reachable through it.
        /// </summary>
        public static AppShell appShell;
        public static DataManager dataManager;

        /// <summary>
        /// GetAnswer and CleanupModule reach these pages through ?., so a page left null is simply
        /// skipped.
        /// </summary>
        public static DeviceOptionsPage deviceOptionsPage;
        public static GSMOptionsPage gsmOptionsPage;
        public static GSMTerminalPage gsmTerminalPage;
        public static ProductionOptionsPage productionOptionsPage;

        /// <summary>
        /// The loop in StartGsmPolling checks this every 100 ms and clears it before reading, so
        /// one set triggers one status-and-log read.
        /// </summary>
        public static bool IsNeedGetLogAndStatusGSM = false;        // Нужно считать состояние и журнал GSM (ставит GSM терминал)

        public static OpenConnectionContent openConnectionContent;
        public static SetProgressInConnectionContent setProgressInConnectionContent;
        public static SetMessageInConnectionContent setMessageInConnectionContent;
        /// <summary>
        /// Private, so it is used only through ShowError and ShowOK.
        /// </summary>
        private static SetButtonTextInConnectionContent setButtonTextInConnectionContent;
        private static CloseConnectionContent closeConnectionContent;
        #endregion

        #region "Данные устройства"
        /// <summary>
        /// A struct field, so SetRegister writes SerialNumber into it in place.
        /// </summary>
        public TellaTra.Structures.IdentificationTable Identification;
        public DeviceOptions DeviceOptions = new DeviceOptions();
        public GSMOptions GSMOptions = new GSMOptions();
        public GsmStatus GsmStatus = new GsmStatus();
        public GsmDataLog GsmDataLog = new GsmDataLog();
        public FirmwareUpdate FirmwareUpdate = new FirmwareUpdate();
        #endregion

        private FlyoutItem ProductionFlyoutItem;                    // Пункт меню "Производство"
        private CloseConnect closeConnect;
        /// <summary>
        /// Its token is passed to the initial load in CreateForm.
        /// </summary>
        private CancellationTokenSource MainCancellationTokenSource; // Токен мастера ModBus
        /// <summary>
        /// Created by StartGsmPolling and cancelled by CleanupModule.
        /// </summary>
        private CancellationTokenSource GsmPollingCts;              // Остановка опроса GSM

        // ВАЖНО: App.ModuleClass здесь еще не задан, обращаться к нему нельзя
        public AppShell(string InterfaceName, CancellationTokenSource cancellationTokenSource, CloseConnect CloseConnect_in, string DownloadPath,
            SetMessageInConnectionContent SetMessage, SetProgressInConnectionContent SetProgress, SetButtonTextInConnectionContent SetButtonText,
            CloseConnectionContent CloseContent, OpenConnectionContent OpenContent, SetWindowTypeContent SetWindowType, PasswordContent Password,
            DataManager.GetStatusTransfer GetStatusTransfer, DataManager.ReadHoldingRegS ReadHoldingRegS, DataManager.ForceSingleReg ForceSingleReg,
            DataManager.ForceMultipleReg ForceMultipleReg, DataManager.AsyncReadHoldingRegS AsyncReadHoldingRegS, DataManager.AsyncForceSingleReg AsyncForceSingleReg,
            DataManager.AsyncForceMultipleReg AsyncForceMultipleReg) : this()
        {
            // The parameterless constructor runs first through this(). The statics are filled here
            // so the static helpers and the pages can reach this instance and the host callbacks.
            appShell = this;
            MainCancellationTokenSource = cancellationTokenSource;
            closeConnect = CloseConnect_in;

            setMessageInConnectionContent = SetMessage;
            setProgressInConnectionContent = SetProgress;
            setButtonTextInConnectionContent = SetButtonText;
            closeConnectionContent = CloseContent;
            openConnectionContent = OpenContent;

            // DataManager only stores the master's functions; no register is read until CreateForm
            // calls OnLoad.
            dataManager = new DataManager(GetStatusTransfer, ReadHoldingRegS, ForceSingleReg, ForceMultipleReg, AsyncReadHoldingRegS, AsyncForceSingleReg, AsyncForceMultipleReg);
        }

        // Показ модуля в окне и загрузка настроек
        public void CreateForm()
        {
            Application.Current.MainPage = this;

            StartGsmPolling();

            // OnLoad is async void, so CreateForm returns at once while the blocks are read in the
            // background, reporting through the progress window.
            dataManager.OnLoad(MainCancellationTokenSource.Token, true);
        }

        // Значение регистра, пришедшее от устройства (вызывается из потока чтения канала связи)
        public void SetRegister(ushort address, ushort value)
        {
            // Each case stores one register into its device data object. Addresses with no case
            // that fall outside 272..370 are ignored.
            switch (address)
            {
                case 0:
                    Identification.SerialNumber = value;
                    break;
                case 6:
                    // Пункт "Производство" виден, пока устройство разрешает запись заводского номера
                    bool IsWriteZavNomer = new DataManagerClass.ServiceCommand { Flags = value }.IsWriteZavNomer;
                    // The flag is computed first so the lambda captures a plain bool. The flyout
                    // visibility is changed on the main thread because this method runs on the
                    // link's read thread.
                    MainThread.BeginInvokeOnMainThread(() => ProductionFlyoutItem.SetValue(FlyoutItem.IsVisibleProperty, IsWriteZavNomer));
                    break;
                case 40: GSMOptions.switch_GSM = value; break;
                case 41: GSMOptions.GSM_wait = value; break;
                case 42: GSMOptions.GSM_timeconnect = value; break;
                case 110: DeviceOptions.RS485BaudRateNumber = value; break;
                case 250: GsmStatus.GSM_NowMode = value; break;
                case 251: GsmStatus.GSM_ATOK = value; break;
                case 252: GsmStatus.AT_CSMINS = value; break;
                case 253: GsmStatus.AT_CREG = value; break;
                case 254: GsmStatus.IsConnectedToServer = value; break;
                case 255: GsmStatus.GetRequestFromServer = value; break;
                case 256: GsmStatus.GetAnswerFromDevice = value; break;
                case 257: GsmStatus.AT_CBC = value; break;
                case 258: GsmStatus.AT_CSQ = value; break;
                // The balance float spans two registers. Each case replaces one 16-bit half of its
                // bit pattern and keeps the other, so the halves may arrive in either order: low
                // word 0x0000 and high word 0x3F80 give bits 0x3F800000, which is 1.0f.
                case 259: // младшее слово float
                    GsmStatus.AT_BALANCE = BitConverter.UInt32BitsToSingle((BitConverter.SingleToUInt32Bits(GsmStatus.AT_BALANCE) & 0xFFFF0000) | value);
                    break;
                case 260: // старшее слово float
                    GsmStatus.AT_BALANCE = BitConverter.UInt32BitsToSingle((BitConverter.SingleToUInt32Bits(GsmStatus.AT_BALANCE) & 0x0000FFFF) | ((uint)value << 16));
                    break;
                case 270: GsmDataLog.LogLen = (byte)value; break;
                case 271: GsmDataLog.LogStart = (byte)value; break;
                case 400: FirmwareUpdate.status = value; break;
                case 406: FirmwareUpdate.error = value; break;
                default:
                    // The log is 99 registers (272..370) unpacked into 198 bytes. For example,
                    // address 273 with value 0x0201 puts 0x01 at Log[2] and 0x02 at Log[3].
                    if (address >= 272 && address <= 370)
                    {
                        // Журнал: младший байт первым
                        int Index = (address - 272) * 2;
                        GsmDataLog.Log[Index] = (byte)value;
                        GsmDataLog.Log[Index + 1] = (byte)(value >> 8);
                    }
                    break;
            }
        }

        // Ответ устройства: обновляем страницы, регистры которых пришли
        public void GetAnswer(ModBusRTU_Master.MBResponse result)
        {
            // Write replies and errors are ignored; only completed reads refresh pages.
            if (result.Command != DataManagerClass.Command_MB.READ_REGS) return;

            // True when the reply's range overlaps From..To. A reply at 250 with 11 registers
            // covers 250..260, so Came(250, 260) is true and Came(270, 370) is false because 260 <
            // 270.
            bool Came(int From, int To) => result.StartAddress <= To && result.StartAddress + result.NumRegs - 1 >= From;

            if (Came(0, 0)) productionOptionsPage?.LoadProductionSettings();
            if (Came(40, 42)) gsmOptionsPage?.LoadGsmSettings();
            if (Came(110, 110)) deviceOptionsPage?.LoadDeviceSettings();
            if (Came(250, 260)) gsmTerminalPage?.ShowGSMStatus();
            if (Came(270, 370)) gsmTerminalPage?.UpdateLogDisplay();
        }

        // Потеря связи с устройством
        public void GetErrorConnect()
        {
            // Queued to the main thread because DisplayAlert must run on the UI thread. The alert
            // appears on whichever page is showing.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await CurrentPage.DisplayAlert("Ошибка", "Соединение прервано", "OK");
            });
        }

        // Остановка работы модуля перед его выгрузкой
        public void CleanupModule()
        {
            // Cancelling the token ends the poll loop at its next Task.Delay.
            GsmPollingCts?.Cancel();
            gsmTerminalPage?.StopStatusPolling();

            // After this point ShowError and ShowOK must not be called, since they invoke the
            // cleared delegates directly.
            appShell = null;
            dataManager = null;
            deviceOptionsPage = null;
            gsmOptionsPage = null;
            gsmTerminalPage = null;
            productionOptionsPage = null;
            IsNeedGetLogAndStatusGSM = false;
            openConnectionContent = null;
            setProgressInConnectionContent = null;
            setMessageInConnectionContent = null;
            setButtonTextInConnectionContent = null;
            closeConnectionContent = null;
        }

        // Ошибка в окне хода операции
        public static void ShowError(string ErrorStr)
        {
            // Shows the message and relabels the button to OK. The window stays open.
            setMessageInConnectionContent(ErrorStr);
            setButtonTextInConnectionContent("OK");
        }

        // Успешное завершение операции: 100% и закрытие окна хода операции
        public static void ShowOK()
        {
            setProgressInConnectionContent(100);
            // The delegate is copied before queueing, so the queued call still has it if
            // CleanupModule clears the field first. The window closes 500 ms later.
            CloseConnectionContent CloseContent = closeConnectionContent;
            MainThread.BeginInvokeOnMainThread(() => CloseContent(500));
        }

        // Опрос состояния и журнала GSM, пока открыт GSM терминал
        private void StartGsmPolling()
        {
            // A new source is created on each call, and the loop's delays and reads share its
            // token.
            GsmPollingCts = new CancellationTokenSource();
            CancellationToken token = GsmPollingCts.Token;

            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // Cancellation throws OperationCanceledException here, and the catch below
                        // turns it into a quiet exit.
                        await Task.Delay(100, token);
                        if (!IsNeedGetLogAndStatusGSM) continue;
                        // Cleared before reading, so a request set during the reads starts another
                        // pass.
                        IsNeedGetLogAndStatusGSM = false;

                        // Ответы обновляют страницу через GetAnswer
                        if (await dataManager.AsyncReadHoldingRegS_Handler(token, 250, 11) != 1) continue;
                        // The log block 270..370 is read only when the status read returned 1. Any
                        // other result skips it until the next request.
                        await dataManager.AsyncReadHoldingRegS_Handler(token, 270, 101);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Модуль выгружается
                }
            }, token);
        }
    }
}
