using System;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Exceptions;
using TellaTra;
using System.ComponentModel.Design;
using static TellaTra.ModBusRTU_Master;
using System.Formats.Tar;
using System.Threading;
using System.Threading.Tasks;


namespace TellaTra
{
    public class BluetoothClass
    {
        public readonly IBluetoothLE ble;

        //MODBUS протокол
        public ModBusRTU_Master modBusRTU_Master;
        public Thread BluetoothThread;

        //Менеджер данных
        public DataManagerClass dataManagerClass;

        //Наименования интерфейса
        public const string BluetoothInterfaceName = "Bluetooth";


        // UUID сервисов и характеристик
        readonly string SERVICE_UUID = "0000FFE0-0000-1000-8000-00805F9B34FB";
        readonly string CHARACTERISTIC_UUID = "0000FFE1-0000-1000-8000-00805F9B34FB";
        IService OurBLEservice;
        ICharacteristic BleCharacteristic;
        IDevice? ConnectedDevice;
        CancellationTokenSource _connectionCancelToken;

        public BluetoothClass(IBluetoothLE ble_in)
        {
            this.ble = ble_in;
        }

        public async Task StopScan()
        {
            if (ble.Adapter.IsScanning)
            {
                await ble.Adapter.StopScanningForDevicesAsync();
            }
        }

        public async Task StartScan()
        {
            // The handler only returns; removing it before adding keeps one however often the
            // scan starts.
            ble.StateChanged -= Ble_StateChanged;
            ble.StateChanged += Ble_StateChanged;
            // The scan timeout is in milliseconds.
            ble.Adapter.ScanTimeout = 30000; // 30 секунд
            ble.Adapter.ScanMode = Plugin.BLE.Abstractions.Contracts.ScanMode.LowPower; // Режим сканирования (низкое энергопотребление)

            // Запускаем сканирование
            await ble.Adapter.StartScanningForDevicesAsync();
        }

        private void Ble_StateChanged(object sender, BluetoothStateChangedArgs e)
        {
            return;
        }

        /// <summary>
        /// Returns "OK" on success, otherwise a user-facing message; ConnectedDevice and the token
        /// are stored before connecting, so they stay set even when the attempt fails.
        /// </summary>
        public async Task<string> ConnectToDevice(IDevice device, ConnectionContent connectionContent, CancellationTokenSource cancelToken)
        {
            if (device == null) return "Устройство не найдено";

            ConnectedDevice = device;
            _connectionCancelToken = cancelToken;

            connectionContent.SetMessage($"Подключение к {device.Name}...");

            // Подключаемся к устройству
            try
            {
                await ble.Adapter.ConnectToDeviceAsync(device, default, cancelToken.Token);
            }
            catch (DeviceConnectionException ex)
            {
                return "Ошибка подключения: " + ex.Message;
            }
            catch (Exception ex)
            {
                return "Ошибка: " + ex.Message;
            }

            if (device.State != Plugin.BLE.Abstractions.DeviceState.Connected)
                return "Не удалось установить соединение";

            connectionContent.SetMessage("Соединение установлено. Поиск сервисов...");

            // Получаем сервисы и характеристики
            try
            {
                var services = await device.GetServicesAsync(cancelToken.Token);
                bool serviceFound = false;

                foreach (var svc in services)
                {
                    // Services and characteristics are matched by comparing the UUID text without
                    // case, and only the first matching service is searched.
                    if (svc.Id.ToString().Equals(SERVICE_UUID, StringComparison.OrdinalIgnoreCase))
                    {
                        serviceFound = true;
                        OurBLEservice = svc;

                        var characteristics = await svc.GetCharacteristicsAsync();
                        foreach (var ch in characteristics)
                        {
                            if (ch.Uuid.ToString().Equals(CHARACTERISTIC_UUID, StringComparison.OrdinalIgnoreCase))
                            {
                                BleCharacteristic = ch;

                                // Подписка на уведомления
                                if (BleCharacteristic.Properties.HasFlag(CharacteristicPropertyType.Notify) ||
                                    BleCharacteristic.Properties.HasFlag(CharacteristicPropertyType.Indicate))
                                {
                                    // Removing before adding keeps a single subscription when the
                                    // same characteristic is connected again, so each notification
                                    // is parsed once.
                                    BleCharacteristic.ValueUpdated -= Characteristics_ValueUpdated;
                                    BleCharacteristic.ValueUpdated += Characteristics_ValueUpdated;
                                    await BleCharacteristic.StartUpdatesAsync(cancelToken.Token);
                                }
                                break;
                            }
                        }
                        break;
                    }
                }

                // Failing to find the service or the characteristic is reported the same way;
                // BleCharacteristic may still hold a value from an earlier connection.
                if (!serviceFound || BleCharacteristic == null)
                    return "Устройство не распознано (нет нужных сервисов)";
            }
            catch (TaskCanceledException)
            {
                return "Таймаут при получении сервисов";
            }
            catch (Exception ex)
            {
                return "Ошибка сервисов: " + ex.Message;
            }

            connectionContent.SetMessage("Готово к работе");

            //Увеличиваем размер пачки данных по пределов
            await device.RequestMtuAsync(255);

            //Создаем MODBus мастер для работы с контроллером
            try
            {
                // Slave address is 1. Outgoing frames go through WriteHand, decoded registers come
                // back through SetReg, and errors go to GetedError.
                this.modBusRTU_Master = new ModBusRTU_Master(1, WriteHand, SetReg, cancelToken, GetedError);

                dataManagerClass = new DataManagerClass(this.modBusRTU_Master);
            }
            catch(Exception ex)
            {
                return "Ошибка: " + ex.Message;
            }
           


            return "OK";
        }

      
       
        /// <summary>
        /// The Modbus master awaits the write, so a failed BLE write ends its request at once;
        /// replies arrive only through Characteristics_ValueUpdated.
        /// </summary>
        private async Task WriteHand(byte[] data, CancellationToken cancellationToken =new CancellationToken())
        {
            //Отсылаем данные в порт
            await BleCharacteristic.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        }

        //Вызывается из Модбаса в момент когда обновляется регистр в контроллере
        private void SetReg(ushort address, ushort value)
        {
            // The null check covers registers arriving after DisconnectDevice has cleared the data
            // manager.
            dataManagerClass?.DataManagerOnSet(BluetoothInterfaceName, address, value);
        }

        //Вызывается из Модбаса в момент возникновения  ошибки
        private void GetedError(int Error)
        {
        }

        //Новая пачка бит пришла от контроллера
        private async void Characteristics_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            // Each notification is passed on as it comes; the master puts a reply split across
            // several notifications together.
            byte[] data = e.Characteristic.Value;
            if (data == null || data.Length == 0) return;

            // A notification after DisconnectDevice has cleared the master and the data manager
            // is dropped.
            ModBusRTU_Master.MBResponse result = modBusRTU_Master?.readAnswer(data, data.Length);
            if (result != null) dataManagerClass?.GetAnswer(result);           
        }

        // Отключение
        public async void DisconnectDevice()
        {
            // The master and data manager are cleared before the awaits below, so later
            // notifications find them null and are dropped.
            modBusRTU_Master = null;
            dataManagerClass = null;
            


            if (BleCharacteristic != null)
            {
                try
                {
                    // Stopping updates can fail if the link has already dropped; the handler is
                    // unsubscribed regardless.
                    await BleCharacteristic.StopUpdatesAsync();
                }
                catch { }
                BleCharacteristic.ValueUpdated -= Characteristics_ValueUpdated;
                BleCharacteristic = null;
            }
            // A device that is no longer in the Connected state is not disconnected and
            // ConnectedDevice keeps its reference.
            if (ConnectedDevice != null && ConnectedDevice.State == Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                try
                {
                    await ble.Adapter.DisconnectDeviceAsync(ConnectedDevice);
                }
                catch (Exception)
                {
                }
                ConnectedDevice = null;
            }
            OurBLEservice = null;
            _connectionCancelToken = null;
        }
    }
}
