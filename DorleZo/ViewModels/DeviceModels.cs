using System;

namespace DorleZo.ViewModels
{
    // Настройки устройства (регистр 110)
    public class DeviceOptions
    {
        public ushort RS485BaudRateNumber;      // Номер скорости RS485 (индекс в списке скоростей)
    }

    // Настройки GSM модема (регистры 40-42)
    public class GSMOptions
    {
        public ushort switch_GSM;               // 40: GSM модем включен
        public ushort GSM_wait;                 // 41: режим ожидания
        public ushort GSM_timeconnect;          // 42: время соединения (индекс)
    }

    // Состояние GSM модема (регистры 250-260)
    public class GsmStatus
    {
        public ushort GSM_NowMode;              // 250: текущий режим
        public ushort GSM_ATOK;                 // 251: модем отвечает на AT
        public ushort AT_CSMINS;                // 252: SIM карта вставлена
        public ushort AT_CREG;                  // 253: регистрация в сети
        public ushort IsConnectedToServer;      // 254: подключен к серверу
        public ushort GetRequestFromServer;     // 255: получен запрос от сервера
        public ushort GetAnswerFromDevice;      // 256: получен ответ от устройства
        public ushort AT_CBC;                   // 257: напряжение модема, %
        public ushort AT_CSQ;                   // 258: уровень сигнала, %
        public float AT_BALANCE;                // 259-260: баланс, младшее слово первым
    }

    // Журнал GSM модема (регистры 270-370)
    public class GsmDataLog
    {
        public byte LogLen;                     // 270: байт с прошлого чтения
        public byte LogStart;                   // 271: куда запишется следующий байт
        public byte[] Log = new byte[198];      // 272-370: кольцо журнала, младший байт первым
    }

    // Состояние перезаписи прошивки (регистры 400, 406)
    public class FirmwareUpdate
    {
        public ushort status;                   // 400: состояние
        public ushort error;                    // 406: код ошибки
    }
}
