/*
 * Shows a live view of the GSM modem and lets the user drive it. While the page is visible, a
 * PeriodicTimer loop on the thread pool sets AppShell.IsNeedGetLogAndStatusGSM once a second.
 * ShowGSMStatus and UpdateLogDisplay are public and render whatever is in the shared
 * AppShell.appShell.GsmStatus and GsmDataLog. The connect, disconnect and SMS buttons write the
 * codes 80, 81 and 82 to register 6, and the SMS button first writes the phone number from
 * register 230. They disable themselves and are re-enabled only by the next ShowGSMStatus pass.
 */
using DorleZo.ViewModels;
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Text;
using static DorleZo.Views.GSMTerminalPage;

namespace DorleZo.Views
{
    public partial class GSMTerminalPage : ContentPage
    {
        /// <summary>
        /// Values of AppShell.appShell.GsmStatus.GSM_NowMode that ShowGSMStatus switches on; they
        /// must match the mode numbers held there.
        /// </summary>
        private const byte GSM_mode_OFF = 0;                              //внутренний режим - отключен
        private const byte GSM_mode_ON = 1;                               //внутренний режим - модем включен
        private const byte GSM_mode_SetupInternet = 2;                    //внутренний режим - настройка GSM и выход в интернет
        private const byte GSM_mode_CONNECTION_BrokerServer = 3;          //внутренний режим - установка соединения с сервером регистрации
        private const byte GSM_mode_TCPIP_BrokerServer = 4;               //внубренний режим - передача tcpip данных на сервер регистрации
        private const byte GSM_mode_CONNECTION_TimeServer = 5;            //внутренний режим - установка соединения с сервером времени
        private const byte GSM_mode_TCPIP_TimeServer = 6;                 //внубренний режим - передача tcpip данных на сервер времени
        private const byte GSM_mode_CONNECTION_MainServer = 7;            //внутренний режим - установка соединения с главным сервером
        private const byte GSM_mode_TCPIP_MainServer = 8;                 //внубренний режим - передача tcpip данных на главный сервер
        private const byte GSM_mode_WAIT = 9;                             //внутренний режим - ожидание звонков и смс после успешной регистрации
        private const byte GSM_mode_SendSMS = 10;                         //внутренний режим - отправка СМС
        /// <summary>
        /// Both are created by StartStatusPolling and released and nulled by StopStatusPolling, so
        /// null means polling is off.
        /// </summary>
        private PeriodicTimer _statusTimer;
        private CancellationTokenSource _cts;
        private int _logLength = 0;
        private int _logStart = 0;

        /// <summary>
        /// Raise OnPropertyChanged so anything bound to the page sees the values that
        /// UpdateLogDisplay copies from the log.
        /// </summary>
        public int LogLength
        {
            get => _logLength;
            set
            {
                _logLength = value;
                OnPropertyChanged(nameof(LogLength));
            }
        }

        public int LogStart
        {
            get => _logStart;
            set
            {
                _logStart = value;
                OnPropertyChanged(nameof(LogStart));
            }
        }

        private readonly object _lockObj = new object();

        public GSMTerminalPage()
        {
            InitializeComponent();
            Title = "GSM терминал";
            AppShell.gsmTerminalPage = this;

            ShowGSMStatus();

            UpdateLogDisplay();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Polls every 1000 ms here, not at the method's 2000 ms default.
            StartStatusPolling(1000);
        }

        public void StartStatusPolling(int intervalMilliseconds = 2000)
        {

            // Stopping first keeps repeated OnAppearing calls from leaving an older loop running
            // beside the new one.
            StopStatusPolling();


            _cts = new CancellationTokenSource();
            var token = _cts.Token;


            TimeSpan interval = TimeSpan.FromMilliseconds(intervalMilliseconds);
            _statusTimer = new PeriodicTimer(interval);

            // Запускаем фоновый цикл на пуле потоков
            Task.Run(async () =>
            {
                try
                {
                    // The loop ends either through the token, which throws
                    // OperationCanceledException and is swallowed below, or through the timer
                    // being disposed, which makes WaitForNextTickAsync return false.
                    while (await _statusTimer.WaitForNextTickAsync(token))
                    {
                        TimerReadLogTick();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Ожидаемая отмена — ничего не делаем
                }
                catch (Exception)
                {
                }
            }, token);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            StopStatusPolling();

        }

        /// <summary>
        /// Cancels before disposing so a waiting tick ends through the token. Nulling both fields
        /// lets a later StartStatusPolling or a second stop run without touching disposed objects.
        /// </summary>
        public void StopStatusPolling()
        {
            // Остановка периодической задачи при закрытии страницы
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            _statusTimer?.Dispose();
            _statusTimer = null;
        }



        /// <summary>
        /// Reads nothing itself; it only raises the shared request flag. It hops to the main thread
        /// because Shell.Current.CurrentPage is UI state, and the page check keeps the flag from
        /// being set while another page is shown. The returned false is fixed.
        /// </summary>
        private bool TimerReadLogTick()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (Shell.Current.CurrentPage == AppShell.gsmTerminalPage)
                {
                    AppShell.IsNeedGetLogAndStatusGSM = true;
                }
            });

            return false;

        }

        public void ShowGSMStatus()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {

                //Табло состояния GSM

                //Состояние модема

                if (AppShell.appShell.GsmStatus.GSM_NowMode == GSM_mode_OFF) GSM_state_switch.IsChecked = false;
                else GSM_state_switch.IsChecked = true;

                // Only mode 0 clears the modem-state box. An unknown mode leaves the label text as
                // it was.
                switch (AppShell.appShell.GsmStatus.GSM_NowMode)
                {
                    case GSM_mode_OFF:
                        GSM_Mode_label.Text = "Статус: GSM модем отключен";
                        break;
                    case GSM_mode_ON:
                        GSM_Mode_label.Text = "Статус: включение GSM модема";
                        break;
                    case GSM_mode_SetupInternet:
                        GSM_Mode_label.Text = "Статус: настройка GSM и выход в интернет";
                        break;
                    case GSM_mode_CONNECTION_BrokerServer:
                        GSM_Mode_label.Text = "Статус: идет соединение с MQTT сервером";
                        break;
                    case GSM_mode_TCPIP_BrokerServer:
                        GSM_Mode_label.Text = "Статус: подключен к MQTT серверу, производится обмен данными";
                        break;
                    case GSM_mode_CONNECTION_TimeServer:
                        GSM_Mode_label.Text = "Статус: идет соединение с сервером времени и даты";
                        break;
                    case GSM_mode_TCPIP_TimeServer:
                        GSM_Mode_label.Text = "Статус: подключен к серверу времени и даты, производится обмен данными";
                        break;
                    case GSM_mode_CONNECTION_MainServer:
                        GSM_Mode_label.Text = "Статус: идет соединение с основным сервером";
                        break;
                    case GSM_mode_TCPIP_MainServer:
                        GSM_Mode_label.Text = "Статус: подключен к основному серверу, производится обмен данными";
                        break;
                    case GSM_mode_WAIT:
                        GSM_Mode_label.Text = "Статус: ожидание звонков и смс";
                        break;
                    case GSM_mode_SendSMS:
                        GSM_Mode_label.Text = "Статус: идет отправка СМС";
                        break;
                }


                // Connect is allowed only when the modem is off or waiting, disconnect only during
                // the main-server exchange, and SMS only in the off and waiting modes. Every other
                // mode disables all three.
                switch (AppShell.appShell.GsmStatus.GSM_NowMode)
                {
                    case GSM_mode_OFF:
                    case GSM_mode_WAIT:
                        MakeConnectionToServerButton.IsEnabled = true;
                        MakeStopConnectionToServerButton.IsEnabled = false;
                        SendSMSbutton.IsEnabled = true;
                        break;

                    case GSM_mode_TCPIP_MainServer:
                        MakeConnectionToServerButton.IsEnabled = false;
                        MakeStopConnectionToServerButton.IsEnabled = true;
                        SendSMSbutton.IsEnabled = false;
                        break;

                    default:
                        SendSMSbutton.IsEnabled = false;
                        MakeConnectionToServerButton.IsEnabled = false;
                        MakeStopConnectionToServerButton.IsEnabled = false;
                        break;
                }




                //Управление AT

                if (AppShell.appShell.GsmStatus.GSM_ATOK == 1) GSM_state_at_ok.IsChecked = true;
                else GSM_state_at_ok.IsChecked = false;

                //CPIN
                if (AppShell.appShell.GsmStatus.AT_CSMINS == 1) GSM_state_simcard.IsChecked = true;
                else GSM_state_simcard.IsChecked = false;

                //CREG
                if (AppShell.appShell.GsmStatus.AT_CREG == 1) GSM_state_CREG.IsChecked = true;
                else GSM_state_CREG.IsChecked = false;
                //CONN
                if (AppShell.appShell.GsmStatus.IsConnectedToServer == 1) GSM_state_Server_connect.IsChecked = true;
                else GSM_state_Server_connect.IsChecked = false;


                //инф
                if (AppShell.appShell.GsmStatus.GetRequestFromServer == 1) GSM_state_GetRequestFromServer.IsChecked = true;
                else GSM_state_GetRequestFromServer.IsChecked = false;

                // As with the boxes above, only a value of exactly 1 checks a box. Below, a
                // battery, signal or balance reading of zero is shown as undetermined, and the
                // balance is rounded to two places, so 123.456 becomes 123.46.
                if (AppShell.appShell.GsmStatus.GetAnswerFromDevice == 1) GSM_state_GetAnswerFromDevice.IsChecked = true;
                else GSM_state_GetAnswerFromDevice.IsChecked = false;

                //CBC
                if (AppShell.appShell.GsmStatus.AT_CBC == 0) GSM_cbc_lab.Text = "Напряжение GSM модема: не определено";
                else GSM_cbc_lab.Text = "Напряжение GSM модема: " + AppShell.appShell.GsmStatus.AT_CBC + " %";

                //CSQ
                if (AppShell.appShell.GsmStatus.AT_CSQ == 0) GSM_csq_lab.Text = "Уровень сигнала: не определен";
                else GSM_csq_lab.Text = "Уровень сигнала: " + AppShell.appShell.GsmStatus.AT_CSQ + " %";

                //BALANCE
                if (AppShell.appShell.GsmStatus.AT_BALANCE == 0) GSM_balance_lab.Text = "Баланс: не определен";
                else GSM_balance_lab.Text = "Баланс: " + Math.Round(AppShell.appShell.GsmStatus.AT_BALANCE, 2) + " руб";

            });



        }




        public void ShowTerminalLog(string LogText)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {

                    // Appends rather than replaces, so text stays until ClearLog_Clicked empties
                    // the label.
                    Terminal_text.Text += LogText;


                    // Android scrolls to the label's measured height. Elsewhere, the short delay
                    // gives layout a moment to take in the appended text before scrolling to the
                    // label's end.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        // На Android автоматическая прокрутка до конца по высоте контента
                        await Terminal_scrollView.ScrollToAsync(0, Terminal_text.Height, animated: true);
                    }
                    else
                    {
                        await Task.Delay(10);
                        await Terminal_scrollView.ScrollToAsync(Terminal_text, ScrollToPosition.End, true);
                    }

            });
        }

        private async void SendSMSbutton_Clicked(object sender, EventArgs e)
        {

            //Проверяем на 10 цифр
            if (SendSMStextBox.Text.Count() != 10)
            { await Shell.Current.DisplayAlert("Ошибка", "Номер телефона должен состоять из 10 цифр", "OK"); return; }
            //Проверяем, что только цифры
            if (!SendSMStextBox.Text.All(char.IsDigit)) { await Shell.Current.DisplayAlert("Ошибка", "Номер телефона должен состоять из цифр!", "OK"); return; }


            // Runs only after both checks above pass, so "9123456789" is accepted and
            // "+79123456789" fails on length. The number goes to register 230 before code 82 goes
            // to register 6, and a failure at either step leaves the buttons disabled until
            // ShowGSMStatus runs again.
            SendSMSbutton.IsEnabled = false;
            MakeStopConnectionToServerButton.IsEnabled = false;

            CancellationTokenSource Cts = new CancellationTokenSource();



            if (await AppShell.dataManager.AsyncForceMultipleReg_Str(Cts.Token, 230, SendSMStextBox.Text) != 1)
            {
                await Shell.Current.DisplayAlert("Ошибка", "Ошибка отправки команды!", "OK");
                return;
            }

            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 6, 82) != 1)
            {

                await Shell.Current.DisplayAlert("Ошибка", "Ошибка отправки команды!", "OK");
                return;
            }



        }

        private async void MakeStopConnectionToServerButton_Clicked(object sender, EventArgs e)
        {

            SendSMSbutton.IsEnabled = false;
            MakeStopConnectionToServerButton.IsEnabled = false;

            CancellationTokenSource Cts = new CancellationTokenSource();


            // Code 81 on register 6, issued while the main-server exchange is active.
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 6, 81) != 1)
            {

                await Shell.Current.DisplayAlert("Ошибка", "Ошибка отправки команды!", "OK");
                return;
            }



        }

        private void ClearLog_Clicked(object sender, EventArgs e)
        {
            // Clears only the displayed text; GsmDataLog is untouched, so the next
            // UpdateLogDisplay shows the buffered bytes again.
            Terminal_text.Text = "";
        }

        private async void MakeConnectionToServerButton_Clicked(object sender, EventArgs e)
        {
            SendSMSbutton.IsEnabled = false;
            MakeConnectionToServerButton.IsEnabled = false;

            CancellationTokenSource Cts = new CancellationTokenSource();


            // Code 80 on register 6, issued only from the off or waiting modes.
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 6, 80) != 1)
            {

                await Shell.Current.DisplayAlert("Ошибка", "Ошибка отправки команды!", "OK");
                return;
            }
        }


        /// <summary>
        /// Runs on the caller's thread; only the text append is marshalled, inside ShowTerminalLog.
        /// An empty log returns early and leaves the text unchanged. Otherwise the whole decoded
        /// buffer, as it stands, is appended.
        /// </summary>
        public void UpdateLogDisplay()
        {


            var currentGsmDataLog = AppShell.appShell.GsmDataLog;
            LogLength = currentGsmDataLog.LogLen;
            LogStart = currentGsmDataLog.LogStart;

            if (currentGsmDataLog.LogLen == 0) return ;//нечего выводить

            string LogString = ParseCircularLog(currentGsmDataLog.Log, currentGsmDataLog.LogLen, currentGsmDataLog.LogStart);

     

            ShowTerminalLog(LogString);
        }

        /// <summary>
        /// Treats logBuffer as a 198-byte ring in which start is the next write position, so the
        /// newest byte sits just before it and the oldest sits length bytes back.
        /// </summary>
        private string ParseCircularLog(byte[] logBuffer, byte length, byte start) //start -  куда следующий записан будет (индекс) 

        {

            if (length == 0)
                return "";

            StringBuilder result = new StringBuilder();

            //записать начиная от И-1 до ИИ-1 по кругу
            int startIndex = start - length;
            // For example, start 10 and length 50 give -40, which wraps to 158, so bytes 158 to
            // 197 are read and then 0 to 9, which is 50 in all.
            if (startIndex < 0) startIndex += 198;

            // The 198 cap keeps a length byte above 198 (up to 255) from reading any slot twice.
            for (int i = 0; i < length && i < 198; i++)
            {
                int currentIndex = (startIndex + i) % 198;

                byte currentByte = logBuffer[currentIndex];
                    // Bytes from 32 to 126 are copied as characters and LF becomes a newline. CR
                    // is dropped so CR LF pairs give a single break, and any other byte is shown
                    // in hex, so 0x1A becomes "[1A]".
                    if (currentByte >= 32 && currentByte < 127)
                    // Печатный ASCII символ
                    {
                        result.Append((char)currentByte);
                    }
                    else if (currentByte == 0x0A)
                    {
                        result.Append('\n');
                    }
                    else if (currentByte == 0x0D)
                    {
                        continue;
                    }
                    else
                    {
                        result.Append($"[{currentByte:X2}]");
                    }

            }

            // Trim strips leading and trailing spaces and newlines, including those at the ring's
            // wrap point.
            return result.ToString().Trim();
        }
    }


}
