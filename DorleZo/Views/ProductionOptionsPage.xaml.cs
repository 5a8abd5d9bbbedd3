/*
 * Runs a production settings page that writes the device serial number, resets factory settings
 * and uploads new firmware, all as register reads and writes through AppShell.dataManager.
 * Firmware upload is a two-step flow: picking a .hex file parses it into the binary image held in
 * _firmwareData, and starting the upload sends a ready command, the 32-bit size, a CRC16, the
 * image in 26-byte packets and then a verify command. After verifying, the result is taken from
 * AppShell.appShell.FirmwareUpdate. _fwCts and _isFirmwareUpdating are shared between the start,
 * cancel and reset handlers, so only one upload runs at a time and the cancel button can stop it.
 */
using DorleZo.Models;
using TellaTra;
using System;
using System.Diagnostics;
using System.Threading;

namespace DorleZo.Views;
public partial class ProductionOptionsPage : ContentPage
{
    #region Данные

    /// <summary>
    /// Binary image from the last pick. It is set to null when the image is too large, and the
    /// start button is enabled only while it is set.
    /// </summary>
    private byte[]? _firmwareData;
    private string? _firmwarePath;
    /// <summary>
    /// Created for each upload so the cancel button can reach it. It is disposed and cleared in the
    /// upload's finally block.
    /// </summary>
    private CancellationTokenSource? _fwCts;
    /// <summary>
    /// Guards against a second upload starting while one runs. ResetFirmwareUI clears it.
    /// </summary>
    private bool _isFirmwareUpdating = false;

    // Регистры прошивки (из прошивки устройства)
    private const ushort FW_REG_COMMAND = 400;               // 0x190
    private const ushort FW_REG_SIZE_LOW = 401;              // 0x191
    private const ushort FW_REG_SIZE_HIGH = 402;             // 0x192
    private const ushort FW_REG_PROGRESS_LOW = 403;          // 0x193
    private const ushort FW_REG_PROGRESS_HIGH = 404;         // 0x194
    private const ushort FW_REG_CRC = 405;                   // 0x195
    private const ushort FW_REG_ERROR = 406;                 // 0x196
    private const ushort FW_REG_DATA_START = 407;            // 0x197
    private const ushort FW_REG_DATA_COUNT = 13;             // 13 регистров по 2 байта = 26 байт

    // Команды
    private const ushort FW_CMD_READY = 1;
    private const ushort FW_CMD_VERIFY = 3;
    private const ushort FW_CMD_RESET = 5;
    private const ushort FW_CMD_SoftReset = 6;

    // Состояния
    private const ushort FW_STATE_IDLE = 0;
    private const ushort FW_STATE_READY = 1;
    private const ushort FW_STATE_RECEIVING = 2;
    private const ushort FW_STATE_VERIFYING = 3;
    private const ushort FW_STATE_SUCCESS = 4;
    private const ushort FW_STATE_ERROR = 5;
    #endregion

    #region Конструктор
    /// <summary>
    /// Stores this instance in AppShell.productionOptionsPage and fills the serial-number field
    /// from the current identification settings.
    /// </summary>
    public ProductionOptionsPage()
	{
        InitializeComponent();
		Title = "Производство";
        AppShell.productionOptionsPage = this;
        LoadProductionSettings();
    }
    #endregion

    #region Инициализация и обработка кнопок
    public void LoadProductionSettings()
    {
        // Marshalled to the main thread so this public method can also be called from a non-UI
        // thread.
        MainThread.BeginInvokeOnMainThread(() => 
        {
            var settings = AppShell.appShell.Identification;            
            SerialNumber_Entry.Text = settings.SerialNumber.ToString() ?? "";
        });
    }

    private async void SaveButton_Clicked(object sender, EventArgs e)
    {
        int.TryParse(SerialNumber_Entry.Text, out int serialNumber);
        // Only serial numbers from 1 to 65534 are written, since the value must fit one 16-bit
        // register. Other values, and text that is no number (read as 0), return without any
        // message.
        if (serialNumber >= UInt16.MaxValue || serialNumber <= 0) return;

        // Sends four requests in order, showing 25, 50 and 75 percent between them. Each handler
        // returns 1 on success; any other value shows an error and skips the remaining steps.
        var cts = AppShell.openConnectionContent(Shell.Current.CurrentPage, "Идет запись данных");
        if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, 6, 35) != 1) // SyncAlgorithms
        {
            AppShell.ShowError("Нет ответа");
            return;
        }
        AppShell.setProgressInConnectionContent(25);
        if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, 0, (ushort)serialNumber) != 1)
        {
            AppShell.ShowError("Нет ответа");
            return;
        }
        AppShell.setProgressInConnectionContent(50);
        if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, 6, 0x938d) != 1) // SaveFactorySettings
        {
            AppShell.ShowError("Нет ответа");
            return;
        }
        AppShell.setProgressInConnectionContent(75);
        // Reads register 0 back after saving. Only the success of the read is checked, not the
        // value it returns.
        if (await AppShell.dataManager.AsyncReadHoldingRegS_Handler(cts.Token, 0, 1) != 1)
        {
            AppShell.ShowError("Нет ответа");
            return;
        }
        AppShell.ShowOK();
    }
    
    private async void UpdateButton_Clicked(object sender, EventArgs e)
    {
        // Refresh reads the same single register at address 0 that the save step reads back.
        var cts = AppShell.openConnectionContent(Shell.Current.CurrentPage, "Идет загрузка настроек");
        if (await AppShell.dataManager.AsyncReadHoldingRegS_Handler(cts.Token, 0, 1) != 1)
        {
            AppShell.ShowError("Нет ответа");
            return;
        }        
        AppShell.ShowOK();
    }

    private async void ResetFactoryButton_Clicked(object sender, EventArgs e)
    {
        var cts = AppShell.openConnectionContent(Shell.Current.CurrentPage, "Идет запись данных");
        if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, 6, 56) != 1) // ResetFactorySettings
        {
            AppShell.ShowError("Нет ответа");
            return;
        }
        // Once the reset is acknowledged, a full reload is handed to dataManager.OnLoad with the
        // same token.
        AppShell.setMessageInConnectionContent("Идет загрузка...");        
        AppShell.dataManager.OnLoad(cts.Token, true);
    }
    #endregion

    #region 🔹 ПЕРЕЗАПИСЬ ПРОШИВКИ
    private async void SelectFirmwareButton_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Only WinUI filters by the .hex extension; on Android and iOS generic text or data
            // types are accepted, so any file can reach the parser.
            var options = new PickOptions
            {
                PickerTitle = "Выберите файл прошивки (.hex)",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".hex" } },
                    { DevicePlatform.Android, new[] { "text/plain", "application/octet-stream" } },
                    { DevicePlatform.iOS, new[] { "public.text", "public.data" } }
                })
            };

            var result = await FilePicker.PickAsync(options);
            // PickAsync returns null when the user closes the picker, and that case returns
            // silently.
            if (result == null) return;

            // ✅ ПАРСИМ HEX-ФАЙЛ
            using (var stream = await result.OpenReadAsync())
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                string hexContent = await reader.ReadToEndAsync();

                // Конвертируем HEX в бинарный массив
                _firmwareData = HexParser.ParseHexToBinary(hexContent, 0x00000000, 0xF800); // 63488 байт = 0xF800
                _firmwarePath = result.FileName;

                // An empty result counts as a parse failure. The start handler also refuses an
                // empty image, so an earlier enabled button cannot send it.
                if (_firmwareData.Length == 0)
                {
                    await DisplayAlert("Ошибка", "Не удалось распарсить HEX-файл", "OK");
                    return;
                }

                // An oversize image is discarded so it cannot be started.
                if (_firmwareData.Length > 63488) // 0xF800
                {
                    await DisplayAlert("Ошибка",
                        $"Размер прошивки превышает 62 КБ!\nТекущий размер: {_firmwareData.Length} байт", "OK");
                    _firmwareData = null;
                    return;
                }

                FirmwareFileName_Label.Text = Path.GetFileName(_firmwarePath);
                StartFirmwareButton.IsEnabled = true;
                FirmwareStatus_Label.Text = $"Файл готов: {_firmwareData.Length} байт";
                FirmwareStatus_Label.TextColor = Colors.Green;

                Console.WriteLine($"✅ Загружен HEX: {_firmwarePath}, бинарный размер: {_firmwareData.Length} байт");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("❌ Ошибка загрузки HEX: " + ex.Message);
            await DisplayAlert("Ошибка", "Не удалось загрузить файл: " + ex.Message, "OK");
        }
    }

    private async void StartFirmwareButton_Clicked(object sender, EventArgs e)
    {
        // Requires a loaded, non-empty image before anything is sent.
        if (_firmwareData == null || _firmwareData.Length == 0)
        {
            await DisplayAlert("Ошибка", "Сначала выберите файл прошивки", "OK");
            return;
        }

        // Ignores a second click while an upload is in progress.
        if (_isFirmwareUpdating) return;

        bool confirm = await DisplayAlert("Подтверждение",
            $"Загрузить прошивку \"{Path.GetFileName(_firmwarePath)}\"?\n\n" +
            $"Размер: {_firmwareData.Length} байт\n" +
            $"⚠️ Устройство будет перезагружено после успешного обновления!",
            "Да", "Отмена");
        if (!confirm) return;

        _isFirmwareUpdating = true;
        StartFirmwareButton.IsEnabled = false;
        SelectFirmwareButton.IsEnabled = false;
        CancelFirmwareButton.IsEnabled = true;

        FirmwareStatus_Label.Text = "Инициализация...";
        FirmwareStatus_Label.TextColor = Colors.Blue;
        FirmwareProgress_Bar.Progress = 0;
        FirmwareProgress_Label.Text = "0%";

        try
        {
            // CRC16 with a zero initial value over the whole image, sent to the device before the
            // data.
            CRCclass crcProcessor = new CRCclass(CRCclass.InitialCrcValue.Zeros);

            ushort fwCrc = crcProcessor.ComputeChecksum(_firmwareData, _firmwareData.Length);
            uint fwSize = (uint)_firmwareData.Length;

            Console.WriteLine($"📦 Прошивка: {fwSize} байт, CRC16: 0x{fwCrc:X4}");

            // Kept in the field for the cancel button; the local copy is used for every request.
            var cts = _fwCts = new CancellationTokenSource();

            // 1. Начало загрузки
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, FW_REG_COMMAND, FW_CMD_READY) != 1)
            {
                await DisplayAlert("Ошибка", "Нет ответа", "OK");
                return;
            }

            // 2. Передача размера (32 бита)
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, FW_REG_SIZE_LOW, (ushort)(fwSize & 0xFFFF)) != 1)
            {
                await DisplayAlert("Ошибка", "Нет ответа", "OK");
                return;
            }
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, FW_REG_SIZE_HIGH, (ushort)(fwSize >> 16)) != 1)
            {
                await DisplayAlert("Ошибка", "Нет ответа", "OK");
                return;
            }

            // 3. Передача CRC
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, FW_REG_CRC, fwCrc) != 1)
            {
                await DisplayAlert("Ошибка", "Нет ответа", "OK");
                return;
            }

            // 4. Передача данных пакетами
            uint bytesSent = 0;
            while (bytesSent < fwSize && !cts.Token.IsCancellationRequested)
            {
                int remaining = (int)(fwSize - bytesSent);
                // Each packet carries up to 26 bytes. For 63488 bytes that is 2441 full packets
                // (63466 bytes) and a last one of 22 bytes.
                int packetLen = Math.Min(26, remaining);

                ushort[] packet = new ushort[FW_REG_DATA_COUNT];
                for (int i = 0; i < FW_REG_DATA_COUNT; i++)
                {
                    // Bytes are packed little-endian, so 0x12 then 0x34 become register value
                    // 0x3412. An odd last byte fills only the low half, and registers past the end
                    // are zero. All 13 registers are always written, but bytesSent advances only
                    // by packetLen.
                    int idx = (int)bytesSent + i * 2;
                    if (idx + 1 < _firmwareData.Length)
                        packet[i] = (ushort)((_firmwareData[idx + 1] << 8) | _firmwareData[idx]);
                    else if (idx < _firmwareData.Length)
                        packet[i] = _firmwareData[idx];
                    else
                        packet[i] = 0x0000;
                }

                if (await AppShell.dataManager.AsyncForceMultipleReg_Handler(cts.Token, FW_REG_DATA_START, FW_REG_DATA_COUNT, packet) != 1)
                {
                    await DisplayAlert("Ошибка", "Нет ответа", "OK");
                    return;
                }

                bytesSent += (uint)packetLen;
                // Integer percent of bytes sent; 13000 of 26000 gives 50. Even the largest image,
                // 63488 × 100, fits in a uint.
                int progress = (int)((bytesSent * 100) / fwSize);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    FirmwareProgress_Bar.Progress = progress / 100.0;
                    FirmwareProgress_Label.Text = $"{progress}%";
                    FirmwareStatus_Label.Text = $"Загрузка... {bytesSent}/{fwSize} байт";
                });

                // Cancelling during this delay throws OperationCanceledException, which is caught
                // silently below.
                await Task.Delay(20, cts.Token);
            }

            // Reached when cancellation is seen at the loop test. ResetFirmwareUI runs here and
            // again in finally.
            if (cts.Token.IsCancellationRequested)
            {
                await ResetFirmwareUI();
                return;
            }

            // 5. Верификация
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, FW_REG_COMMAND, FW_CMD_VERIFY) != 1)
            {
                await DisplayAlert("Ошибка", "Нет ответа", "OK");
                return;
            }

            if (await AppShell.dataManager.AsyncReadHoldingRegS_Handler(cts.Token, FW_REG_COMMAND, 1) != 1)
            {
                await DisplayAlert("Ошибка", "Нет ответа", "OK");
                return;
            }

            if (await AppShell.dataManager.AsyncReadHoldingRegS_Handler(cts.Token, FW_REG_ERROR, 1) != 1)
            {
                await DisplayAlert("Ошибка", "Нет ответа", "OK");
                return;
            }

            var state = AppShell.appShell.FirmwareUpdate;
            // Only the success state triggers a restart; every other status is reported through
            // the error code.
            if (state.status == FW_STATE_SUCCESS)
            {
                // The soft-reset write's result is not checked.
                await AppShell.dataManager.AsyncForceSingleReg_Handler(cts.Token, FW_REG_COMMAND, FW_CMD_SoftReset);

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    FirmwareStatus_Label.Text = "✅ Успешно! Перезагрузка...";
                    FirmwareStatus_Label.TextColor = Colors.Green;
                    FirmwareProgress_Bar.Progress = 1.0;
                    FirmwareProgress_Label.Text = "100%";

                    await Task.Delay(2000);
                    await DisplayAlert("Готово", "Прошивка успешно обновлена!\nУстройство будет перезагружено, а программа закрыта", "OK");
                    // After a 2-second pause and the alert, the application process is killed.
                    Process.GetCurrentProcess().Kill();
                });
            }
            else
            {
                // Maps the device error codes to messages; any other code is shown as a number.
                string errorMsg = state.error switch
                {
                    2 => "Ошибка размера",
                    3 => "CRC не совпадает",
                    4 => "Ошибка Flash",
                    5 => "Слот занят",
                    _ => $"Неизвестная ошибка (код {state.error})"
                };

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    FirmwareStatus_Label.Text = "❌ Ошибка: " + errorMsg;
                    FirmwareStatus_Label.TextColor = Colors.Red;
                    await DisplayAlert("Ошибка обновления", "Не удалось обновить прошивку.\n" + errorMsg, "OK");
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                FirmwareStatus_Label.Text = "❌ Ошибка: " + ex.Message;
                FirmwareStatus_Label.TextColor = Colors.Red;
                await DisplayAlert("Критическая ошибка", "Произошла ошибка при обновлении: " + ex.Message, "OK");
            });
        }
        finally
        {
            // Runs before the token source is disposed and cleared, because ResetFirmwareUI reads
            // _fwCts to decide whether to show the cancelled message.
            await ResetFirmwareUI();
            _fwCts?.Dispose();
            _fwCts = null;
        }
    }

    /// <summary>
    /// Restores the buttons so the user can pick or start again. Start stays enabled only if an
    /// image is still loaded. Only a cancelled upload says so and clears the progress; a failed
    /// one keeps its status.
    /// </summary>
    private async Task ResetFirmwareUI()
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            _isFirmwareUpdating = false;
            // The start button stays disabled when the image was discarded or never loaded.
            StartFirmwareButton.IsEnabled = (_firmwareData != null);
            SelectFirmwareButton.IsEnabled = true;
            CancelFirmwareButton.IsEnabled = false;
            // A failed upload keeps the error text written before this point.
            if (_fwCts?.IsCancellationRequested != true) return;
            FirmwareStatus_Label.Text = "Загрузка отменена";
            FirmwareStatus_Label.TextColor = Colors.Orange;
            FirmwareProgress_Bar.Progress = 0;
            FirmwareProgress_Label.Text = "0%";
        });
    }

    private void CancelFirmwareButton_Clicked(object sender, EventArgs e)
    {
        // Does nothing when no upload is running, because _fwCts is null then.
        _fwCts?.Cancel();
    }
    #endregion
}
