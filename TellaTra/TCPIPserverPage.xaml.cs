/*
 * Page that starts a TCP server on the entered port and waits for a device to connect. It opens
 * the progress window and reports connects and disconnects there.
 */
namespace TellaTra;

public partial class TCPIPserverPage : ContentPage
{
    public TCPIPserverPage()
    {
        InitializeComponent();
        App.tcpIPserverPage = this;
    }
    private async void StartServer_Clicked(object sender, EventArgs e)
    {
      // Text that is not a number is ignored without any message.
      if (!int.TryParse(Port_Entry.Text, out int port)) return;

      App.TCPIPserver = new TCPIPserverClass(ClientConnected, ClientDisconnected);
      // Отмена в окне хода операции прекращает ожидание устройства
      CancellationTokenSource CTS = App.MainCancellationToken = App.app.CreateFormContent(this, "Ожидание подключения устройства, порт " + port);
      // Cancelling the progress window stops the server's wait and drops any client.
      CTS.Token.Register(() => App.TCPIPserver?.DisconnectAndStopWait());
      App.connectionContent!.SetButtonText("Отмена");
      // Приветствие, OnConnect и загрузка модуля выполняются в TCPIPserverClass
      await App.TCPIPserver.StartServerAsync(port);
    }
    private void ClientConnected(ClientConnection client)
    {
      App.connectionContent?.SetMessage("Подключено устройство " + client.IPAddress);
    }
    private void ClientDisconnected(ClientConnection client)
    {
      App.connectionContent?.SetMessage("Устройство отключено " + client.IPAddress);
    }
}
