using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;


namespace TellaTra
{
    //=======================================================
    // класс поддежки TCP/IP сервер
    //=======================================================
    public class TCPIPserverClass
    {
        private TcpListener _listener; // Слушатель на определённом порт у 
        private CancellationTokenSource _cts; // Токен отмены для управления асинхронными задачами.
        private ClientConnection ConnectedClient; // Подключённый клиент
        private readonly object _lock = new(); // Объект блокировки для атомарных операций

        public bool IsRunning; // выполняется ли задача, для того чтобы посреди исполнения программы не выполнили повторный запуск задачи

        public DataManagerClass dataManagerClass; // красивый класс менеджер для команд, в котором собраны все команды
        public ModBusRTU_Master modBusRTU_Master;  // неотносящийся к команд ModBus класс

        public event Action<ClientConnection> ClientConnected; // Событие для случая подключение клиента
        public event Action<ClientConnection> ClientDisconnected; // Событие для случая отключение клиента
        public event Action<ClientConnection, byte[], int> DataReceived; // Событие для события принятия клиента

        public const string TCPIPserverInterfaceName = "TCPIP Server"; // имя данного интерфейса связи
               
        //=======================================================
        // конструктор
        //=======================================================
        public TCPIPserverClass(Action<ClientConnection> ClientConnected_in, Action<ClientConnection> ClientDisconnected_in)
        {
            ClientConnected += ClientConnected_in;
            ClientDisconnected += ClientDisconnected_in;
            DataReceived += TCPIPserver_DataReceived;

        }
        //=======================================================
        // Функция запуска TCP/IP сервера выполняется в бесконечном цикле в ожидании подключения клиентов
        //=======================================================
        public async Task StartAsync(int port)
        {
            if (IsRunning)
                throw new InvalidOperationException("Сервер уже запущен.");

            try
            {
                _cts = new CancellationTokenSource();
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                IsRunning = true;

                // Accepting repeats until cancellation; each client is handled in its own task
                // that is not awaited, so the accept loop goes on at once.
                while (!_cts.Token.IsCancellationRequested)
                {

                    try
                    {
                        var client = await _listener.AcceptTcpClientAsync();
                        _ = HandleClientAsync(client, _cts);
                    }
                    catch (ObjectDisposedException)
                    {
                        break; // Listener остановлен
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                // IsRunning is reset only when setup or the loop throws; a normal break through
                // ObjectDisposedException leaves it for Stop to clear.
                IsRunning = false;
                throw;
            }
        }
        //=======================================================
        // обработка подключённого клиента
        //=======================================================
        async Task HandleClientAsync(TcpClient client, CancellationTokenSource cts)
        {
            //создаём объект класса клиента, и добавляем в него ТСР клиент
            var connection = new ClientConnection { Client = client, IPAddress = client?.Client?.RemoteEndPoint?.ToString() ?? "Unknown" };

            //добавляем инфу о клиенте
            lock (_lock)
            {
                // Only one connection is tracked; a second accepted client replaces the first
                // here, and the first is closed.
                ConnectedClient?.Client?.Close();
                ConnectedClient = connection;
                
            }
            //запускаем событие клиента подключился
            ClientConnected?.Invoke(connection);

            // A new master and data manager are built per connection, so each client starts with
            // fresh Modbus and data state; the shared cts lets the master stop with the server.
            modBusRTU_Master = new ModBusRTU_Master(1, WriteHand, SetReg, cts, GetedError);

            //создаём объект класса менеджера данных, считанных с контроллера
            dataManagerClass = new DataManagerClass(modBusRTU_Master);
            try
            {
                //создаём входной поток
                var stream = client.GetStream();
                // A single read may hold part of a packet or several packets; each chunk of up to
                // 1024 bytes is handed on as it arrives, with no framing here.
                var buffer = new byte[1024];

                // Цикл чтения данных
                while (!cts.Token.IsCancellationRequested && client.Connected == true)
                {
                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                    // ReadAsync returning 0 means the peer closed the stream, so the loop ends
                    // without an exception.
                    if (bytesRead == 0) break; // клиент отключился
                                               // запускаем событие приёма данных
                    DataReceived?.Invoke(connection, buffer, bytesRead);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Any end of the current client's read loop, whether closed, cancelled or failed,
                // stops the whole server, so a new StartAsync is needed before another client can
                // connect; a client replaced by a newer one ends without stopping it.
                if (ConnectedClient == connection) CancelWait();
            }
        }
        //=======================================================
        // Действие на запись
        //=======================================================
        private Task WriteHand(byte[] data, CancellationToken cancellationToken = default) 
        {
            // The Modbus master awaits the write, so a write error ends its request at once.
            return ConnectedClient.Client.GetStream().WriteAsync(data, cancellationToken).AsTask();
    
        }
        //=======================================================
        // действия на запись записанного регистра
        //=======================================================
        private void SetReg(ushort address, ushort value)
        {
            // The null check covers a register write arriving before a data manager exists for the
            // connection.
            dataManagerClass?.DataManagerOnSet(TCPIPserverInterfaceName, address, value);
        }
        //=======================================================
        // действия на отловленную ошибку
        //=======================================================
        private void GetedError(int Error)
        {
            switch (Error)
            {
                case ModBusRTU_Master.ReadError.TimeOut:
                    {

                        break;
                    }
                case ModBusRTU_Master.ReadError.Crc16:
                    {

                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }
        //=======================================================
        // отключение клиента
        //=======================================================
        void RemoveClient(ClientConnection?connection)
        {
            if (connection != null)
            {
                try
                {
                    connection.Client?.Close();
                    ClientDisconnected?.Invoke(connection);
                }
                catch
                {
                }

            }
            lock (_lock)
            {
                ConnectedClient = null;

            }
           
        }

        //=======================================================
        // обработчик входных данных
        //=======================================================
        async void TCPIPserver_DataReceived(ClientConnection client, byte[] buffer, int bytesRead)
        {
            if (buffer is null || bytesRead == 0)
            {
                return;
            }


            if (client.IsGetConnectString == false)
            {
                // The greeting is accepted only when it arrives as exactly 12 bytes in one read; a
                // greeting split or merged with other data is ignored, and the client stays in
                // greeting mode.
                if (bytesRead == 12)
                {
                    for (int i = 0; i < 12; i++)
                    {
                        client.ConnectString[i] = buffer[i];
                    }
                    client.IsGetConnectString = true;
                    // OnConnect goes through the main thread, since it may touch UI state, while
                    // this handler runs on the socket read path.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        App.TCPIPserver.dataManagerClass.OnConnect(_cts, TCPIPserverInterfaceName, true);
                    });
                }
            }
            else
            {
                // Once the greeting is stored, every later chunk is treated as a Modbus RTU
                // answer.
                ModBusRTU_Master.MBResponse result = modBusRTU_Master.readAnswer(buffer, bytesRead);

                dataManagerClass.GetAnswer(result);
            }
        }
        //=======================================================
        // запуск оператора закрытия сервера
        //=======================================================
        public void Stop()
        {
            // Cancelling first makes the accept and read loops see the request; stopping the
            // listener then ends a pending AcceptTcpClientAsync with ObjectDisposedException.
            _cts?.Cancel();
            _listener?.Stop();
            // RemoveClient closes the socket and raises ClientDisconnected, so this event comes
            // only from Stop.
            RemoveClient(ConnectedClient);
            IsRunning = false;

        }
        //=======================================================
        // операторы закрытия сервера
        //=======================================================
        public void Dispose()
        {
            Stop(); // Останавливаем сервер
            _cts?.Dispose(); // Освобождаем ресурсы CancellationTokenSource
        }
        //=======================================================
        // запуск сервера
        //=======================================================
        public async Task StartServerAsync(int Port)
        {
            try
            {
                await StartAsync(Port);
            }
            catch (Exception ex)
            {
                // Start errors, such as a port already in use, are shown to the user instead of
                // being thrown back to the caller.
                await Shell.Current.DisplayAlert("Ошибка", $"[Ошибка] {ex.Message}\n", "OK");
            }
        }
        //=======================================================
        public void CancelWait()
        {
            Stop();
            IsRunning = false;
            ConnectedClient = null;
        }
        //=======================================================
        // -----------------------------
        // Метод: при нажатии кнопки — разорвать текущее соединение и остановить ожидание
        // -----------------------------
        public void DisconnectAndStopWait()
        {

            // Unlike Stop, this closes the socket directly and raises no ClientDisconnected event.
            if (ConnectedClient is not null)
            {
                try
                {
                    ConnectedClient.Client?.Close();
                }
                catch { }
            }
            ConnectedClient = null;
            _cts?.Cancel();
            _listener?.Stop();
            IsRunning = false;
        }

    }
    //=======================================================
}
