/*
 * Builds the app's navigation shell in code rather than from markup. InitializeComponent fills a
 * resource dictionary with colours and styles, gets each light/dark value from ThemeValue, sets
 * the shell colours per app theme and adds the menu entries made by CreateFlyoutItem. The
 * production entry is added hidden and kept in ProductionFlyoutItem. Both menu actions first call
 * closeConnect on the main thread, then either go to //MainPage or end the process.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using DorleZo.Views;

namespace DorleZo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppShell : Microsoft.Maui.Controls.Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }


        #region "Layout"
        /// <summary>
        /// On WinUI the flyout is locked open; on other platforms it slides in. FlyoutWidth is set
        /// only for phone (300), tablet (330) and desktop (400), so any other idiom keeps the
        /// shell's default width.
        /// </summary>
        private void InitializeComponent()
        {
            // цвета
            var primaryLight = Color.FromArgb("#FFFFFF");
            var primaryDark = Color.FromArgb("#FFFFFF");
            var surfaceLight = Color.FromArgb("#FFFFFF");
            var surfaceDark = Color.FromArgb("#2C2C2C");
            var selectedLight = Color.FromArgb("#E3F2FD");
            var selectedDark = Color.FromArgb("#2A4365");
            var dividerLight = Color.FromArgb("#E0E0E0");
            var dividerDark = Color.FromArgb("#383838");
            var textPrimaryLight = Color.FromArgb("#2C3E50");
            var textPrimaryDark = Color.FromArgb("#E0E0E0");
            var textSecondaryLight = Color.FromArgb("#495057");
            var textSecondaryDark = Color.FromArgb("#B0B0B0");
            var textMutedLight = Color.FromArgb("#6C757D");
            var textMutedDark = Color.FromArgb("#888888");

            var resources = new ResourceDictionary();
            Resources = resources;
            resources.Add("PrimaryLight", primaryLight);
            resources.Add("PrimaryDark", primaryDark);
            resources.Add("SurfaceLight", surfaceLight);
            resources.Add("SurfaceDark", surfaceDark);
            resources.Add("SelectedLight", selectedLight);
            resources.Add("SelectedDark", selectedDark);
            resources.Add("DividerLight", dividerLight);
            resources.Add("DividerDark", dividerDark);
            resources.Add("TextPrimaryLight", textPrimaryLight);
            resources.Add("TextPrimaryDark", textPrimaryDark);
            resources.Add("TextSecondaryLight", textSecondaryLight);
            resources.Add("TextSecondaryDark", textSecondaryDark);
            resources.Add("TextMutedLight", textMutedLight);
            resources.Add("TextMutedDark", textMutedDark);

            // стиль контейнера пункта меню
            var itemNormalState = new VisualState { Name = "Normal" };
            itemNormalState.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
            var itemSelectedState = new VisualState { Name = "Selected" };
            var itemSelectedSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
            itemSelectedSetter.Value = ThemeValue(itemSelectedSetter, selectedLight, selectedDark);
            itemSelectedState.Setters.Add(itemSelectedSetter);
            var itemStates = new VisualStateGroup { Name = "CommonStates" };
            itemStates.States.Add(itemNormalState);
            itemStates.States.Add(itemSelectedState);
            var itemStateGroups = new VisualStateGroupList();
            itemStateGroups.Add(itemStates);
            var itemContainerStyle = new Style(typeof(Grid));
            itemContainerStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = itemStateGroups });
            resources.Add("FlyoutItemContainerStyle", itemContainerStyle);

            // стиль иконки пункта меню
            var iconStyle = new Style(typeof(Image));
            iconStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 24d });
            iconStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 24d });
            iconStyle.Setters.Add(new Setter { Property = Image.AspectProperty, Value = Aspect.AspectFit });
            iconStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 0, 16, 0) });
            iconStyle.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.85 });
            resources.Add("FlyoutIconStyle", iconStyle);

            // стиль текста пункта меню
            var itemLabelStyle = new Style(typeof(Label));
            var itemLabelColorSetter = new Setter { Property = Label.TextColorProperty };
            itemLabelColorSetter.Value = ThemeValue(itemLabelColorSetter, textPrimaryLight, textPrimaryDark);
            itemLabelStyle.Setters.Add(itemLabelColorSetter);
            itemLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 16d });
            itemLabelStyle.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "OpenSansRegular" });
            itemLabelStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            itemLabelStyle.Setters.Add(new Setter { Property = Label.LineHeightProperty, Value = 1.2 });
            resources.Add("FlyoutItemLabelStyle", itemLabelStyle);

            // стиль разделителя
            var dividerStyle = new Style(typeof(BoxView));
            dividerStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 1d });
            var dividerColorSetter = new Setter { Property = BoxView.ColorProperty };
            dividerColorSetter.Value = ThemeValue(dividerColorSetter, dividerLight, dividerDark);
            dividerStyle.Setters.Add(dividerColorSetter);
            dividerStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(20, 10) });
            dividerStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Fill });
            resources.Add("FlyoutDividerStyle", dividerStyle);

            // стиль надписи с версией
            var versionLabelStyle = new Style(typeof(Label));
            var versionColorSetter = new Setter { Property = Label.TextColorProperty };
            versionColorSetter.Value = ThemeValue(versionColorSetter, textMutedLight, textMutedDark);
            versionLabelStyle.Setters.Add(versionColorSetter);
            versionLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 13d });
            versionLabelStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Italic });
            versionLabelStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            versionLabelStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Start });
            versionLabelStyle.Setters.Add(new Setter { Property = Label.PaddingProperty, Value = new Thickness(15, 0) });
            versionLabelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, 0, 0, 0) });
            resources.Add("VersionLabelStyle", versionLabelStyle);

            // стиль кнопки "О программе"
            var aboutButtonStyle = new Style(typeof(Button));
            var aboutBackgroundSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
            aboutBackgroundSetter.Value = ThemeValue(aboutBackgroundSetter, Color.FromArgb("#F8F9FA"), Color.FromArgb("#2A2A32"));
            aboutButtonStyle.Setters.Add(aboutBackgroundSetter);
            var aboutTextColorSetter = new Setter { Property = Button.TextColorProperty };
            aboutTextColorSetter.Value = ThemeValue(aboutTextColorSetter, Color.FromArgb("#495057"), Color.FromArgb("#B0B3B8"));
            aboutButtonStyle.Setters.Add(aboutTextColorSetter);
            aboutButtonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 13d });
            aboutButtonStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 14 });
            aboutButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 36d });

            var aboutNormalState = new VisualState { Name = "Normal" };
            var aboutNormalSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
            aboutNormalSetter.Value = ThemeValue(aboutNormalSetter, Color.FromArgb("#F8F9FA"), Color.FromArgb("#2A2A32"));
            aboutNormalState.Setters.Add(aboutNormalSetter);
            var aboutPressedState = new VisualState { Name = "Pressed" };
            aboutPressedState.Setters.Add(new Setter { Property = VisualElement.ScaleProperty, Value = 0.95 });
            var aboutPressedSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
            aboutPressedSetter.Value = ThemeValue(aboutPressedSetter, Color.FromArgb("#F4F3F4"), Color.FromArgb("#24242A"));
            aboutPressedState.Setters.Add(aboutPressedSetter);
            var aboutStates = new VisualStateGroup { Name = "CommonStates" };
            aboutStates.States.Add(aboutNormalState);
            aboutStates.States.Add(aboutPressedState);
            var aboutStateGroups = new VisualStateGroupList();
            aboutStateGroups.Add(aboutStates);
            aboutButtonStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = aboutStateGroups });
            resources.Add("AboutProgramButtonStyle", aboutButtonStyle);

            // свойства оболочки
            Title = "Tordanex-GSM Конфигуратор v1";
            FlyoutBehavior = DeviceInfo.Platform == DevicePlatform.WinUI ? FlyoutBehavior.Locked : FlyoutBehavior.Flyout;
            this.SetAppThemeColor(Shell.FlyoutBackgroundColorProperty, Color.FromArgb("#F8F9FA"), Color.FromArgb("#1A1A1A"));
            this.SetAppThemeColor(Shell.BackgroundColorProperty, Color.FromArgb("#F8F9FA"), Color.FromArgb("#121212"));
            SetValue(Shell.NavBarHasShadowProperty, true);
            this.SetAppThemeColor(Shell.TabBarBackgroundColorProperty, Color.FromArgb("#FFFFFF"), Color.FromArgb("#1E1E1E"));
            this.SetAppThemeColor(Shell.TabBarForegroundColorProperty, Color.FromArgb("#2C3E50"), Color.FromArgb("#E0E0E0"));
            this.SetAppThemeColor(Shell.TabBarTitleColorProperty, Color.FromArgb("#2C3E50"), Color.FromArgb("#3498DB"));
            this.SetAppThemeColor(Shell.TabBarUnselectedColorProperty, Color.FromArgb("#6C757D"), Color.FromArgb("#888888"));
            this.SetAppThemeColor(Shell.ForegroundColorProperty, Color.FromArgb("#2C3E50"), Color.FromArgb("#E0E0E0"));
            this.SetAppThemeColor(Shell.TitleColorProperty, Color.FromArgb("#2C3E50"), Color.FromArgb("#3498DB"));
            this.SetAppThemeColor(Shell.DisabledColorProperty, Color.FromArgb("#B4B4B4"), Color.FromArgb("#555555"));
            this.SetAppThemeColor(Shell.UnselectedColorProperty, Color.FromArgb("#6C757D"), Color.FromArgb("#AAAAAA"));

            if (DeviceInfo.Idiom == DeviceIdiom.Phone)
                FlyoutWidth = 300;
            else if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
                FlyoutWidth = 330;
            else if (DeviceInfo.Idiom == DeviceIdiom.Desktop)
                FlyoutWidth = 400;

            // пункты меню
            Items.Add(CreateFlyoutItem("Информация", "icon_info.png", "InfoPage", typeof(InfoPage)));
            Items.Add(CreateFlyoutItem("Время и дата", "clock5.png", "DateTimeOptionsPage", typeof(DateTimeOptionsPage)));
            Items.Add(CreateFlyoutItem("Bluetooth", "icon_bluetooth.png", "BluetoothOptionsPage", typeof(BluetoothOptionsPage)));
            Items.Add(CreateFlyoutItem("GSM модем", "gsm.png", "GSMOptionsPage", typeof(GSMOptionsPage)));
            Items.Add(CreateFlyoutItem("Сервер", "server.png", "ServerOptionsPage", typeof(ServerOptionsPage)));
            Items.Add(CreateFlyoutItem("Устройство", "icon_volume.png", "DeviceOptionsPage", typeof(DeviceOptionsPage)));
            Items.Add(CreateFlyoutItem("GSM терминал", "icon_gsm.png", "GSMTerminalPage", typeof(GSMTerminalPage)));

            var productionItem = CreateFlyoutItem("Производство", "icon_service.png", "ProductionOptionsPage", typeof(ProductionOptionsPage));
            productionItem.SetValue(FlyoutItem.IsVisibleProperty, false);
            ProductionFlyoutItem = productionItem;
            Items.Add(productionItem);

            // отключение от устройства
            var disconnectItem = new MenuItem();
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
                disconnectItem.Text = "Отключиться от устройства";
            else if (DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS)
                disconnectItem.Text = "Отключиться";
            disconnectItem.IconImageSource = ImageSource.FromFile("disconnect.png");
            disconnectItem.Clicked += CloseConnect_OnMenuItemClicked;
            Items.Add(disconnectItem);

            // закрытие приложения
            var closeItem = new MenuItem
            {
                Text = "Закрыть приложение",
                IconImageSource = ImageSource.FromFile("icon_close.png")
            };
            closeItem.Clicked += AppClose_OnMenuItemClicked;
            Items.Add(closeItem);
        }


        /// <summary>
        /// Создает пункт меню с одной страницей
        /// </summary>
        private static FlyoutItem CreateFlyoutItem(string title, string icon, string route, Type pageType)
        {
            // Each menu entry holds exactly one page; the route is what GoToAsync uses to reach
            // it.
            var flyoutItem = new FlyoutItem
            {
                Title = title,
                FlyoutIcon = ImageSource.FromFile(icon)
            };
            // The page is given as a DataTemplate of its type, so the shell creates it when the
            // entry is shown rather than when the menu is built.
            var content = new ShellContent
            {
                Route = route,
                ContentTemplate = new DataTemplate(pageType)
            };
            flyoutItem.Items.Add(content);
            return flyoutItem;
        }


        /// <summary>
        /// Значение сеттера, зависящее от темы (светлая/темная)
        /// </summary>
        private static BindingBase ThemeValue(Setter setter, Color light, Color dark)
        {
            // Builds an AppThemeBinding in code, the same way XAML would: the extension needs a
            // value-target provider naming the setter and its Value property.
            var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
            var serviceProvider = new XamlServiceProvider();
            // The target property is found by reflection as Setter.Value, so the binding is made
            // for the setter's value and not for a property of a view.
            serviceProvider.Add(typeof(IProvideValueTarget), new ValueTargetProvider(setter, typeof(Setter).GetProperty(nameof(Setter.Value))));
            // The result is only returned; each caller stores it in the same setter's Value.
            return ((IMarkupExtension<BindingBase>)extension).ProvideValue(serviceProvider);
        }
        #endregion


        #region "Operations"
        /// <summary>
        /// Обработчик кнопки закрытия текущего подключения
        /// </summary>
        /// <param name="sender">
        /// Источник события (Менюшка)
        /// </param>
        /// <param name="e">
        /// Данные события
        /// </param>
        public void CloseConnect_OnMenuItemClicked(object sender, System.EventArgs e)
        {
            // The work runs on a pool thread, so the click handler returns at once; the
            // disconnect and the navigation happen after it.
            Task.Run(async () =>
            {

                System.Diagnostics.Debug.WriteLine("Operations: Closing connect");

                // отключаемся (окно получает страницу подключения, поэтому в UI-потоке)
                await MainThread.InvokeOnMainThreadAsync(() => closeConnect());

                // Short pause after the disconnect before leaving the page.
                await Task.Delay(200);

                // выходим на страницу сканирования устройств с закрытием предыдущих страниц
                await MainThread.InvokeOnMainThreadAsync(() => Current.GoToAsync("//MainPage"));
            });
        }



        /// <summary>
        /// Обработчик кнопки выхода из приложения через главное меню
        /// </summary>
        /// <param name="sender">
        /// Источник события (Менюшка)
        /// </param>
        /// <param name="e">
        /// Данные события
        /// </param>
        public void AppClose_OnMenuItemClicked(object sender, System.EventArgs e)
        {
            // The steps run in the same order as the disconnect handler, so the connection is
            // closed on the main thread before the pause and the exit.
            Task.Run(async () =>
            {

                System.Diagnostics.Debug.WriteLine("Operations: Closing app");

                // отключаемся
                await MainThread.InvokeOnMainThreadAsync(() => closeConnect());

                await Task.Delay(200);

                // Ends the process with code 0 after the 200 ms pause, without the normal app
                // shutdown.
                Environment.Exit(0);

            }
            );
        }
        #endregion



    }
}
