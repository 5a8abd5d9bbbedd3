using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;








namespace TellaTra
{
    public class DataManagerClass
    {
        ModBusRTU_Master modBusRTU_Master;

        //Список наименований интерфейсов
        public enum connectInterface : int
        {
            None=0,
            Bluetooth=1,
            ComPort=2,
            TcpIpClient=3,
            TcpIpServer=4
        }
        connectInterface ConnectInterface;

        #region "Структуры" 
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ServiceCommand
        {
            public UInt16 Flags;
            public byte ReservByte;
            /// <summary>
            /// Bit 1 of Flags; AskPasswordFromClient treats it as the device accepting the
            /// password.
            /// </summary>
            public bool IsCanReadAndWriteFromBluetooth
            {
                get
                {
                    return ((Flags & 2) != 0);
                }
                set
                {
                    Flags = (UInt16)((Flags & ~2) | (value ? 2 : 0));
                }
            }
            public bool IsWriteOptions
            {
                get
                {
                    return ((Flags & 4) != 0);
                }
                set
                {
                    Flags = (UInt16)((Flags & ~4) | (value ? 4 : 0));
                }
            }
            public bool IsWriteZavNomer
            {
                get
                {
                    return ((Flags & 8) != 0);
                }
                set
                {
                    Flags = (UInt16)((Flags & ~8) | (value ? 8 : 0));
                }
            }
            /// <summary>
            /// Bits 4 to 7 of Flags; the setter keeps only the low 4 bits of value.
            /// </summary>
            public ushort CodeWriteInMK
            {
                get
                {
                    return (ushort)((Flags >> 4) & 0xf);
                }
                set
                {
                    Flags = (UInt16)((Flags & ~0xf0) | ((value & 0xf) << 4));
                }
            }

        }
        ServiceCommand serviceCommand;
        #endregion


        //Виды команд
        public enum Command_MB :int
        {
            ERROR = -1,
            READ_REGS = 0x03,
            WRITE_REG = 0x06,
            WRITE_REGS = 0x10
        }


        #region "Переменные для получения данных из внутренних переменных модуля - для интерфейсов Bluetooth и Ком порт"
        UInt16 NumProtocolModBus;
        #endregion


        public DataManagerClass(ModBusRTU_Master modBusRTU_Master_in)
        {
            modBusRTU_Master = modBusRTU_Master_in;            
        }

        

        public UInt16 DataManagerOnGet(UInt16 address)
        {
            return 0;
        }
        /// <summary>
        /// Before a module is loaded only registers 1 and 6 are handled here; afterwards every
        /// register goes to the module's SetRegister through reflection, which requires that public
        /// method to exist.
        /// </summary>
        public async void DataManagerOnSet(string InterfaceName, UInt16 address, UInt16 value)
        {

            if (App.ModuleClass == null)
            {
                switch (address)
                {
                    case 1:
                        // Only protocol version 1 is recorded; any other value leaves
                        // NumProtocolModBus at its last value, starting at 0.
                        if (value != 1) break;
                        NumProtocolModBus = value;


                        break;
               
                    case 6:
                        // The low byte of register 6 goes to Flags and the high byte to
                        // ReservByte; for example 0x0502 gives Flags=2 and ReservByte=5.
                        serviceCommand.Flags = (UInt16)(value & 0xff);
                        serviceCommand.ReservByte = (byte)((value >> 8) & 0xff);



                        break;
              
                }
            }
            else
            {
                //Запускается из классов связи в момент когда обновляется регистр в контроллере
                //Получаеться ссылка на функцию модуля и передаем туда управление
                App.ModuleClass.GetType().GetMethod("SetRegister").Invoke(App.ModuleClass, new object[] { address, value });
            }
        }
        //Запись строки в буфер BLE
        public async Task<int> AsyncForceMultipleReg_Str(CancellationToken Ct, UInt16 StartAddress, string Str)
        {
            var (DataArray, NumReg) = ConvertStringToUInt16Array(Str);
            return (await modBusRTU_Master.AsyncForceMultipleReg(Ct, StartAddress, NumReg, DataArray));

        }

        /// <summary>
        /// Запрос пароля при подключении в режиме Bluetooth
        /// </summary>
        /// <param name="IsResetError">можно ли очистить ошибку</param>
        private async Task<AnswerFromAskPassword> AskPasswordFromClient(bool IsResetError, CancellationTokenSource CTS)
        {   

            var (res, cmd) = await App.connectionContent.GetPassword(IsResetError);
                       
            if (cmd == 1) //Был нажат Ок
            {                
                // The password goes to registers starting at 21; writing 90 to register 6 then
                // asks the device to check it.
                if (await AsyncForceMultipleReg_Str(CTS.Token, 21, res) != 1)//Запись пароля
                {
                    App.ShowError("Нет ответа");
                    return (AnswerFromAskPassword.NotAnswer);
                }
                if (await modBusRTU_Master.AsyncForceSingleReg(CTS.Token, 6, 90) != 1)//Записываем разрешение записи
                {
                    App.ShowError("Нет ответа");
                    return (AnswerFromAskPassword.NotAnswer);
                }                              
                // Reading register 6 back reaches serviceCommand through SetReg and
                // DataManagerOnSet, and must be finished before the flag is tested below.
                if (await modBusRTU_Master.AsyncReadHoldingRegS(CTS.Token, 6, 1) != 1)  //Считывание служебного слова
                {
                    App.ShowError("Нет ответа");
                    return (AnswerFromAskPassword.NotAnswer);
                }
                if(serviceCommand.IsCanReadAndWriteFromBluetooth)
                {
                    return(AnswerFromAskPassword.PasswordOK);
                }
                else
                {
                    return(AnswerFromAskPassword.PasswordNotCorrect);
                }               
            }  
            else
            {
                return(AnswerFromAskPassword.Cancel);
            }
        }
        public enum AnswerFromAskPassword : int
        {
            NotAnswer=0,
            Cancel=1,
            PasswordOK=2,
            PasswordNotCorrect=3
        }



        public void OnCloseConnect()
        {
            modBusRTU_Master.Close();
        }

        //--При подключении----------------------------------------------
        
        public async void OnConnect(CancellationTokenSource CTS, string InterfaceName, bool IsFirstLoad)
        {         
            // Reading register 1 fills NumProtocolModBus through the SetReg callback, and
            // LoadModule depends on it.
            if(await modBusRTU_Master.AsyncReadHoldingRegS(CTS.Token, 1, 1)!=1)  //Считываем параметры текущего устройства
            {
                App.ShowError("Нет ответа");
                return; 
            }

            switch (InterfaceName)
            {
                case TCPIPserverClass.TCPIPserverInterfaceName:
                case ComPortClass.ComPortInterfaceName:
                    App.connectionContent.SetMessage("Загрузка модуля");
                    if (!await App.app.LoadModule(InterfaceName, NumProtocolModBus, modBusRTU_Master, modBusRTU_Master.cancellationTokenSource))
                    {
                        App.connectionContent.SetMessage("Версия протокола ModBus v" + NumProtocolModBus.ToString() + " не поддерживается");
                        return;
                    }
                    break;
          
                case BluetoothClass.BluetoothInterfaceName:
                  
                    //запрос пароля от пользователя
                    switch( await AskPasswordFromClient(IsFirstLoad, CTS))
                    {
                        case DataManagerClass.AnswerFromAskPassword.NotAnswer:
                            App.ShowError("Нет ответа");
                            OnCloseConnect();
                            return;
                        case DataManagerClass.AnswerFromAskPassword.Cancel:
                            App.connectionContent.Close(null);
                            App.connectionContent = null;
                            OnCloseConnect();
                           
                            return;
                        case DataManagerClass.AnswerFromAskPassword.PasswordOK:
                            
                            App.connectionContent.SetTypeWindow("LoadingView");
                            App.connectionContent.SetMessage("Загрузка модуля");
                            if (!await App.app.LoadModule(InterfaceName, NumProtocolModBus, modBusRTU_Master, modBusRTU_Master.cancellationTokenSource))
                            {
                                App.connectionContent.SetMessage("Версия протокола ModBus v" + NumProtocolModBus.ToString() + " не поддерживается");
                                return;
                            }
                            break;
                        case DataManagerClass.AnswerFromAskPassword.PasswordNotCorrect:
                            //Wrong Password
                            App.connectionContent.SetWrongPassword();        
                            // A wrong password asks again with the error reset disabled; this
                            // repeats until the password is accepted, the user cancels, or no
                            // answer comes.
                            OnConnect(CTS, InterfaceName, false);
                            return;

                    }                   
                    break;
            }    
        }
        public void GetAnswer(ModBusRTU_Master.MBResponse result)
        {

            if (App.ModuleClass != null)
            {                              
                // The module must expose a public GetAnswer method; replies received before
                // loading are dropped.
                App.ModuleClass.GetType().GetMethod("GetAnswer").Invoke(App.ModuleClass, new object[] { result });
            }
        }     
        public static (ushort[], ushort) ConvertStringToUInt16Array(string input)
        {

            // Если строка NULL или пустая, вернуть массив с одним нулевым элементом
            if (string.IsNullOrEmpty(input))
            {
                return (new ushort[] { 0 }, 1);
            }

            // Пакуем символы в массив UInt16
            int length = (input.Length + 1) / 2; // Количество элементов в массиве с округлением вверх
            // One extra zero register terminates the string; for example "ABC" gives 0x4142,
            // 0x4300, 0x0000 and NumReg=3.
            ushort[] result = new ushort[length + 1];

            for (int i = 0; i < length; i++)
            {
                char char1 = input[i * 2];
                char char2 = (i * 2 + 1 < input.Length) ? input[i * 2 + 1] : '\0'; // Если нет второго элемента, используем null-символ

                // Упаковка двух символов в один UInt16
                result[i] = (ushort)((char1 << 8) | char2);
            }
            result[length] = 0;
            ushort NumReg = (ushort)(length + 1);

            return (result, NumReg);
        }

    }
}
