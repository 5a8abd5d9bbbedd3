/*
 * Lets the user view, read back and save one device setting, a baud-rate choice held in register
 * 110. The picker is filled from the shared AppShell.appShell.DeviceOptions. Update reads register
 * 110, and Save writes the picker index there and then 37773 to register 6, each behind AppShell's
 * connection overlay.
 */
using DorleZo.ViewModels;
using System;
using System.ComponentModel.Design;
using System.Linq;

namespace DorleZo.Views
{
    public partial class DeviceOptionsPage : ContentPage
    {
        public DeviceOptionsPage()
        {
            InitializeComponent();

            Title = "Устройство";
            // Stores the instance in the shared AppShell.deviceOptionsPage field;
            // LoadDeviceSettings is public, so it can be rerun through that field.
            AppShell.deviceOptionsPage = this;
            LoadDeviceSettings();
        }

        public void LoadDeviceSettings()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DeviceOptions settings = AppShell.appShell.DeviceOptions;
                int baudIndex = settings.RS485BaudRateNumber;

                // The stored number is the picker position itself. A value outside the item list
                // falls back to item 3, so a stored 9 with six items selects the fourth entry.
                if (baudIndex >= 0 && baudIndex < BaudRate_Picker.Items.Count)
                {
                    BaudRate_Picker.SelectedIndex = baudIndex;
                }
                else
                {
                    BaudRate_Picker.SelectedIndex = 3;
                }
            });

        }



        private async void SaveButton_Clicked(object sender, EventArgs e)
        {


            //Открытие страницы подключения
            CancellationTokenSource Cts = AppShell.openConnectionContent(Shell.Current.CurrentPage, "Идет запись данных");



            // The index, not a rate, is sent. Any result other than 1 stops the sequence, so
            // register 6 is written only after register 110 succeeds.
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 110, (ushort)BaudRate_Picker.SelectedIndex) != 1)
            {
                AppShell.ShowError("Нет ответа");
                return;
            }

            AppShell.setProgressInConnectionContent(50);

            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 6, 37773) != 1)
            {
                AppShell.ShowError("Нет ответа");
                return;
            }

           

            AppShell.ShowOK();
        }

        private async void UpdateButton_Clicked(object sender, EventArgs e)
        {


            //Открытие страницы подключения
            CancellationTokenSource Cts = AppShell.openConnectionContent(Shell.Current.CurrentPage, "Идет загрузка настроек");

            if (await AppShell.dataManager.AsyncReadHoldingRegS_Handler(Cts.Token, 110, 1) != 1)
            {
                AppShell.ShowError("Нет ответа");
                return;
            }

            AppShell.ShowOK();



        }





    }
}
