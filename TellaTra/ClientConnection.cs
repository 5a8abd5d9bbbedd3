using System.Net.Sockets;

namespace TellaTra
{
    //=======================================================
    // подключённый к TCP/IP серверу клиент
    //=======================================================
    public class ClientConnection
    {
        public TcpClient Client;                          // TCP клиент
        public string IPAddress;                          // адрес клиента
        public bool IsGetConnectString;                   // строка подключения получена
        public byte[] ConnectString = new byte[12];       // строка подключения (12 байт)
    }
}
