/*
 * Page that finds BLE devices and connects to the chosen one. It checks permission and adapter
 * availability, then scans while discovery events fill a picker. On connect it stops the scan and
 * passes the link to the connection logic.
 */
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace TellaTra;

public partial class BluetoothPage : ContentPage
{
    /// <summary>
    /// Kept in discovery order. The picker gets a copy in the same order, so a picker index maps to
    /// the same position here.
    /// </summary>
    private List<IDevice> DevicesList = new List<IDevice>();
    public BluetoothPage()
    {
        InitializeComponent();
        App.bluetoothPage = this;
        // Запускаем поиск устройств
        StartSearch();
    }
    private async void StartSearch()
    {
        ConnectButton.IsEnabled = false;
        // Each failed check ends the search with a message and leaves Connect disabled.
        if (!await PermissionsService.RequestBluetoothPermissions())
        {
            Status_Label.Text = "Нет разрешения на использование Bluetooth";
            return;
        }
        if (!App.IsExistBluetooth)
        {
            Status_Label.Text = "Bluetooth не доступен";
            return;
        }
        // Subscribed before the scan starts so that early discoveries are not missed.
        App.ble.Adapter.DeviceDiscovered += Adapter_DeviceDiscovered;
        Status_Label.Text = "Поиск устройств...";
        await App.BLEClass.StartScan();
        Status_Label.Text = "Поиск завершен";
    }
    // Найдено устройство: добавляем в список, устройство "Tordanex-GSM" выбирается сразу
    private void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (DevicesList.Contains(e.Device)) return;
            DevicesList.Add(e.Device);
            // Resetting ItemsSource to null and assigning a fresh list makes the picker redraw
            // with the new entry.
            Device_Picker.ItemsSource = null;
            Device_Picker.ItemsSource = DevicesList.ToList();
            // The choice is recomputed on every new device: the first name containing the marker
            // wins, otherwise the first device found.
            Device_Picker.SelectedItem = DevicesList.FirstOrDefault(d => d.Name != null && d.Name.Contains("Tordanex-GSM")) ?? DevicesList[0];
            ConnectButton.IsEnabled = true;
        });
    }
    private async void ConnectOnBluetooth_Clicked(object sender, EventArgs e)
    {
      if (Device_Picker.SelectedIndex < 0) return;
      IDevice device = DevicesList[Device_Picker.SelectedIndex];
      // The handler is removed and the scan stopped before connecting, so the list no longer
      // changes under the chosen index.
      App.ble.Adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
      await App.BLEClass.StopScan();

      // The progress form's token source is also stored in App.MainCancellationToken, as on the
      // COM port page.
      CancellationTokenSource CTS = App.MainCancellationToken = App.app.CreateFormContent(this, "Подключение к " + device.Name);
      App.connectionContent!.SetButtonText("Отмена");
      string answer = await App.BLEClass.ConnectToDevice(device, App.connectionContent, CTS);
      if (answer == "OK")
      {
        // Запрос пароля и загрузка модуля
        App.BLEClass.dataManagerClass.OnConnect(CTS, BluetoothClass.BluetoothInterfaceName, true);
      }
      else
      {
        // On failure the reply text is shown and the button becomes OK.
        App.connectionContent?.SetMessage(answer);
        App.connectionContent?.SetButtonText("OK");
      }
    }
}
