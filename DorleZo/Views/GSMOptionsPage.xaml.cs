/*
 * Edits the GSM modem options held in registers 40 to 42: the modem on/off switch, a wait switch
 * and a connect-time choice. The controls are filled from the shared AppShell.appShell.GSMOptions,
 * and the last two are enabled only while the modem switch is on. Update reads the three registers
 * in one request. Save writes them in order and then 37773 to register 6, advancing the overlay's
 * progress to 25, 50 and 75 and stopping at the first result other than 1.
 */
using DorleZo.ViewModels;
using System;
using System.ComponentModel.Design;
using System.Linq;


namespace DorleZo.Views
{
    public partial class GSMOptionsPage : ContentPage
    {
        public GSMOptionsPage()
        {
            InitializeComponent();

            Title = "GSM модем";
            // Stores the instance in the shared AppShell.gsmOptionsPage field; LoadGsmSettings is
            // public, so it can be rerun through that field.
            AppShell.gsmOptionsPage = this;
            LoadGsmSettings();
        }

        public void LoadGsmSettings()
        {
            MainThread.BeginInvokeOnMainThread(() =>
        {
            GSMOptions settings = AppShell.appShell.GSMOptions;

            // Any nonzero stored value turns a switch on, and a switch is written back as exactly
            // 0 or 1.
            switch_GSM_Switch.IsToggled = settings.switch_GSM != 0;

            // Called directly so the two dependent controls follow the loaded state, even if the
            // assignment above raised no toggle event.
            UpdateControlsEnabledState();


            GSM_wait_Switch.IsToggled = settings.GSM_wait != 0;


            int timeIndex = settings.GSM_timeconnect;
            // An out-of-range time leaves the picker's earlier selection, which is none on first
            // load.
            if (timeIndex >= 0 && timeIndex < GSM_timeconnect_Picker.Items.Count)
            {
                GSM_timeconnect_Picker.SelectedIndex = timeIndex;
            }
        });

        }


        private void SwitchGSM_Toggled(object sender, ToggledEventArgs e)
        {
            UpdateControlsEnabledState();
        }


        private void UpdateControlsEnabledState()
        {
            bool switchEnabled = switch_GSM_Switch.IsToggled;
            GSM_wait_Switch.IsEnabled = switchEnabled;
            GSM_timeconnect_Picker.IsEnabled = switchEnabled;
        }


        private async void SaveButton_Clicked(object sender, EventArgs e)
        {

            //Открытие страницы подключения
            CancellationTokenSource Cts = AppShell.openConnectionContent(Shell.Current.CurrentPage, "Идет запись данных");

            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 40, (ushort)(switch_GSM_Switch.IsToggled ? 1 : 0)) != 1)
            {
                AppShell.ShowError("Нет ответа");
                return;
            }

            AppShell.setProgressInConnectionContent(25);

            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 41, (ushort)(GSM_wait_Switch.IsToggled ? 1 : 0)) != 1)
            {
                AppShell.ShowError("Нет ответа");
                return;
            }
            AppShell.setProgressInConnectionContent(50);

            // With no time picked (the device's one is not in the list), the device's own is kept.
            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 42, (ushort)(GSM_timeconnect_Picker.SelectedIndex >= 0 ? GSM_timeconnect_Picker.SelectedIndex : AppShell.appShell.GSMOptions.GSM_timeconnect)) != 1)
            {
                AppShell.ShowError("Нет ответа");
                return;
            }
            AppShell.setProgressInConnectionContent(75);


            if (await AppShell.dataManager.AsyncForceSingleReg_Handler(Cts.Token, 6, 37773)!=1)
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

            // Three registers from 40, matching the three the save writes.
            if (await AppShell.dataManager.AsyncReadHoldingRegS_Handler(Cts.Token, 40, 3) != 1)
            {
                AppShell.ShowError("Нет ответа");
                return;
            }

            AppShell.ShowOK();



        }





    }
}
