/*
 * Lists the serial ports in a picker, refreshing every second, and opens the chosen one at 19200
 * baud through App.ComPort. PortsList holds the same items in the same order as the picker, so the
 * picker's selected index picks the port to open. The refresh timer is stopped while a connection
 * is attempted and restarted only if opening fails. On success, OnConnect is queued on the main
 * thread with the cancellation source made for the connection form. ConnectError is passed to
 * OpenPort and reports a lost port.
 */
using RJCP.IO.Ports; // Библиотека для работы с COM-портом
using Microsoft.Maui.Controls;
using Plugin.BLE.Abstractions.Contracts;

namespace TellaTra;

public partial class ComPortPage : ContentPage
{
    private IDispatcherTimer timer;
    private PortDescription[] PortsList;
    public GetedErrorHandler GetedError;
    public delegate void GetedErrorHandler(int Error);
    public ComPortPage()
    {
        InitializeComponent();
        // Загружаем список портов
        RefreshPortList();
        // Создаем таймер
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1000); // раз в секунду
        timer.Tick += (s, e) =>
        {
            RefreshPortList();
        };
        timer.Start();
    }
    private void RefreshPortList()
    {
        var ports = RJCP.IO.Ports.SerialPortStream.GetPortDescriptions()
                     .Where(p => IsPortAccessible(p.Port))
                     .ToList();
        // Обновляем список только если что-то изменилось
        var oldPorts = ComPort_Picker.ItemsSource as List<PortDescription>;
        // The list counts as changed if it has no earlier list, a different count, or any pair at
        // the same position differs in Port or Description, so the same ports in a new order also
        // rebuild it; skipping unchanged lists keeps the user's selection across ticks.
        if ((oldPorts == null) || (oldPorts.Count != ports.Count) || !oldPorts.Zip(ports, (a, b) => a.Port == b.Port && a.Description == b.Description).All(x => x))
        {
            // Taken from the same list as ItemsSource so that SelectedIndex in the connect handler
            // maps to the matching entry here.
            PortsList = ports.ToArray();
            ComPort_Picker.ItemsSource = null;
            ComPort_Picker.ItemsSource = ports;
            ComPort_Picker.SelectedItem = null;
            if (ports.Any())
            {
                // A port whose description contains "Tordanex-GSM" is preselected, otherwise the
                // first port; with no ports the picker is disabled.
                var comPort = ports.FirstOrDefault(p => p.Description.Contains("Tordanex-GSM"));
                ComPort_Picker.SelectedItem = comPort ?? ports[0];
                ComPort_Picker.IsEnabled = true;
            }
            else
            {
                ComPort_Picker.IsEnabled = false;
            }
        }
    }
    private bool IsPortAccessible(string portName)
    {
        try
        {
            return true;
        }
        catch
        {
            return false;
        }
    }
    private void ConnectOnComPort_Clicked(object sender, EventArgs e)
    {
      if (ComPort_Picker.SelectedIndex < 0) return;
      // Keeps the tick from rebuilding the list and resetting the selection while the connection
      // is in progress.
      timer.Stop();
      var portIndex = ComPort_Picker.SelectedIndex;
      var comPort = PortsList[portIndex]; 
      string portName = comPort.Port;
      int portBaudRate = 19200;

      // The chained assignment stores the new source in App.MainCancellationToken and keeps it
      // locally as CTS for the deferred OnConnect call.
      CancellationTokenSource CTS = App.MainCancellationToken = App.app.CreateFormContent(this, "Подключение к " + portName);
      App.connectionContent!.SetButtonText("Отмена");
      if (App.ComPort!.OpenPort(portName, portBaudRate, App.MainCancellationToken, ConnectError))
      {
        App.connectionContent.SetMessage("Соединение установлено");
        MainThread.BeginInvokeOnMainThread(()=>
        {
          App.ComPort!.dataManagerClass!.OnConnect(CTS, ComPortClass.ComPortInterfaceName, true);
        });
      }
      else
      {
        App.connectionContent!.SetMessage("Невозможно открыть порт "+ portName);
        App.connectionContent!.SetButtonText("OK");
        // Resumes port polling only after a failed open; after success it stays stopped.
        timer.Start();
      }
    }
    /*=====================================================================================================*/
    /* Функция проверки соединения с COM-портом  во время подключения                                      */

    private void ConnectError(int Error) // Вызывается из базового класса при ошибке в процедуре connect
    {
      // Only the PortLost code is handled; any other error code passes without effect.
      if (Error == ModBusRTU_Master.ReadError.PortLost)
      {
        if (App.connectionContent != null)
        {
          App.connectionContent.SetMessage("Соединение прервано");
          App.connectionContent.SetButtonText("OK");
        }
        App.app!.GetErrorConnect();
      }
    }
    private void CancelConnect() 
    {
      App.ComPort!.ClosePort();
    }    
}
