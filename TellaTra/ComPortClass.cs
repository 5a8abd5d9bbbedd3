using TellaTra;
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;


namespace TellaTra
{
    public class ComPortClass
    {
        //Com порт для связи с компьютером
        private SerialPort SerialPORT;


        //Поток данных ком порта
        public Thread ComPortThread;

        //MODBUS протокол
        public ModBusRTU_Master modBusRTU_Master;


        private CancellationTokenSource? cancellationTokenSource;

        //Менеджер данных
        public DataManagerClass dataManagerClass;

        //Наименования интерфейса
        public const string ComPortInterfaceName = "ComPort";


        private ComPortPage.GetedErrorHandler ComPortError;

        public ComPortClass()
        {
            //Создаем порт
            CreateComPort();
        }


        //Чтение и запись данных
        public void CreateComPort()
        {
            SerialPORT = new SerialPort();
            SerialPORT.Parity = Parity.None;
            SerialPORT.DataBits = 8;
            SerialPORT.StopBits = StopBits.One;
            SerialPORT.Handshake = Handshake.None;
            // RTS and DTR are both raised on open, which some USB-serial adapters need before they
            // pass data.
            SerialPORT.RtsEnable = true;
            SerialPORT.DtrEnable = true;
            // With infinite timeouts, reads only end when data arrives, the port closes, or the
            // token is cancelled.
            SerialPORT.WriteTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
            SerialPORT.ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
            SerialPORT.ReadBufferSize = 4096;
            SerialPORT.WriteBufferSize = 4096;            
        }

        public void ClosePort()
        {
            try
            {
                SerialPORT.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns false on any failure, including a missing or busy port. On success the Modbus
        /// master reads and writes the port's BaseStream directly and a reader thread starts.
        /// </summary>
        public bool OpenPort(string ComPortName, int BaudRate, CancellationTokenSource cancellationTokenSource_in, ComPortPage.GetedErrorHandler ComPortError_in)
        {
           

            cancellationTokenSource = cancellationTokenSource_in;
            ComPortError = ComPortError_in;

            try
            {
                // An earlier session's port is closed first, because PortName and BaudRate cannot
                // be changed while it is open.
                ClosePort();
            }
            catch
            {

            }

            try
            {
                SerialPORT.PortName = ComPortName;
                SerialPORT.BaudRate = BaudRate;
                SerialPORT.Open();

                //Создаем MODBus мастер для работы с контроллером
                this.modBusRTU_Master = new ModBusRTU_Master(1, SerialPORT.BaseStream, SetReg, cancellationTokenSource, GetedError);

                dataManagerClass = new DataManagerClass(this.modBusRTU_Master);

                // A new reader thread starts on every successful open; the previous loop ends when
                // its token is cancelled or its closed port's read returns -1, and then reports no
                // error, since its token is no longer the current one.
                ComPortThread = new Thread(ComPortComm);
                ComPortThread.Start();

                return true;
            }
            catch
            {
                return false;
            }

        }

        //Вызывается из Модбаса в момент когда обновляется регистр в контроллере
        private void SetReg(ushort address, ushort value)
        {
            dataManagerClass.DataManagerOnSet(ComPortInterfaceName, address, value);
        }

        /// <summary>
        /// Codes -2, -1 and 4 close the port and are passed to the page; any other code is ignored.
        /// </summary>
        private void GetedError(int Error)
        {
            switch (Error)
            {
                case ModBusRTU_Master.ReadError.WriteError:
                    ClosePort();
                    ComPortError(ModBusRTU_Master.ReadError.WriteError);
                    break;
                case ModBusRTU_Master.ReadError.PortLost:
                    ClosePort();
                    ComPortError(ModBusRTU_Master.ReadError.PortLost);
                    break;
                case 4:
                    ClosePort();
                    ComPortError(4);
                    break;

            }
        }

        /// <summary>
        /// ComPortComm is async void, so it returns at the first await and the thread that started
        /// it ends almost at once, while the loop continues on thread-pool continuations.
        /// </summary>
        public async void ComPortComm()
        {
            // The loop keeps the master and token of the open that started it, so it never reads
            // or closes the port of a later open.
            ModBusRTU_Master master = modBusRTU_Master;
            CancellationTokenSource cts = cancellationTokenSource;
            byte[] DataReadArray = new byte[4096];

            while (true)
            {
                int count = await master.ReadAsync(DataReadArray, 0, DataReadArray.Length, cts.Token).ConfigureAwait(false);

                // Cancellation is checked before the count, so a cancelled read is never parsed or
                // reported as an error.
                if (cts.IsCancellationRequested) break;
                // A count of -1 from the master is handled as a lost port, error -1.
                if (count == -1)
                {
                    if (cts == cancellationTokenSource) GetedError(ModBusRTU_Master.ReadError.PortLost);
                    break;
                }

                // Each read result goes to the master, which puts a frame split across reads
                // together before parsing it.
                ModBusRTU_Master.MBResponse result = master.readAnswer(DataReadArray, count);

                dataManagerClass.GetAnswer(result);
            }
           
        }
    }
}
