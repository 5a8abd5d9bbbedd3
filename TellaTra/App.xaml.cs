using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;


namespace TellaTra
{
	public partial class App : Application
	{
		/// <summary>
		/// Typed as object because the instance comes from the collectible load context, so every
		/// call to it goes through reflection.
		/// </summary>
		public static object ModuleClass = null;
		private AssemblyLoadContext ModuleAssemblyLoadContext;
		private Converts CONVERTS = new Converts();


		public static string DownloadPath = "";    // Путь вывода файлов
		public static string ApplicationPath = ""; // Путь установки программы

		// Глобальные переменные
		private static Window window;                             // Окно
		private static DisplayInfo displayInfo;             // Информация о дисплее
		public static BluetoothPage bluetoothPage = null;            // Страница поиска устройств BLE
		public static TCPIPserverPage tcpIPserverPage = null;        // Страница приема данных по TCPIP протоколу

		public static BluetoothClass BLEClass = null;                    // Рабочий класс BLE
		public static IBluetoothLE ble = null;                       // Интерфейс ВLE
		public static bool IsExistBluetooth = false;                 // Включен режим BLE true

		public static ComPortClass ComPort = null;                   // Рабочий класс COM порта

		public static TCPIPserverClass TCPIPserver = null;               // Класс TCP/IP для закрытия из внешнего класса
		public static ConnectionContent connectionContent = null;        // Переменная окна отображения хода операции

		private int LoginWindowWidth = 600;
		private int LoginWindowHeight = 550;

		public delegate void CloseConnectionHandler();          // Закрытие соединения с устройством
		public CloseConnectionHandler closeConnectionHandler;         // Переменная закрытия соединения с устройством


		public static Structures.IdentificationTable IdentificationTable;     // Информация об устройстве (прошивка)

		public delegate Task<int> SendDataEventHandler(byte[] Data, ushort Command, byte Option1, byte Option2, byte Option3, byte Option4);

		private ModBusRTU_Master Module_modBusRTU_Master;
		public static App app;

		public static DataManagerClass dataManagerClass;

		public static CancellationTokenSource MainCancellationToken;

		public App()
		{
			this.InitializeComponent();

			App.Current.UserAppTheme = AppTheme.Light;         // Установка светлой темы приложения

			// Проверка поддержки и включения BLE
			try
			{
				if (CrossBluetoothLE.Current.IsAvailable && CrossBluetoothLE.Current.IsOn)
				{
					ble = CrossBluetoothLE.Current;
					BLEClass = new BluetoothClass(ble);
					IsExistBluetooth = true;
				}
				else
				{
					IsExistBluetooth = false;
				}
			}
			catch
			{
				IsExistBluetooth = false;
			}

			ComPort = new ComPortClass();

			closeConnectionHandler = CloseConnectFromDevice;

			Routing.RegisterRoute("AppShell", typeof(AppShell));
			MainPage = new AppShell();

			app = this;
		}

		/// <summary>
		/// Called on window close, before a new module loads, and by the module through its
		/// CloseConnect delegate. Module cleanup runs before the transports close.
		/// </summary>
		public async void CloseConnectFromDevice()
		{
			// Очищаем всё, что касается динамического модуля
			if (ModuleClass != null)
			{
				try
				{
					// A module without a public CleanupModule is skipped, and its exceptions are
					// swallowed so the disconnect still continues.
					MethodInfo Method = ModuleClass.GetType().GetMethod("CleanupModule", BindingFlags.Instance | BindingFlags.Public);
					if (Method != null) Method.Invoke(ModuleClass, null);
				}
				catch { }
			}

			if (BLEClass != null) BLEClass.DisconnectDevice();
			ComPort.ClosePort();

			if (TCPIPserver != null)
			{
				TCPIPserver.DisconnectAndStopWait();
				TCPIPserver = null;
			}

			this.Module_modBusRTU_Master?.Close();
			this.Module_modBusRTU_Master = null;

			// 2. Сначала очищаем историю навигации.
			MainPage = new AppShell();

			// Устанавливаем размер окна логина
			window.Width = LoginWindowWidth;
			window.Height = LoginWindowHeight;
			// Centres in device-independent units. A 1920 px wide display at density 1.5 is 1280
			// wide, so X = (1280 - 600) / 2 = 340.
			window.X = (displayInfo.Width / displayInfo.Density - window.Width) / 2;
			window.Y = (displayInfo.Height / displayInfo.Density - window.Height) / 2;

			// Выгружаем контекст
			if (ModuleAssemblyLoadContext != null)
			{
				// Обнуляем ссылку на объект модуля, чтобы GC мог его собрать
				ModuleClass = null;

				// Перехватываем событие полного завершения выгрузки
				var unloadTcs = new TaskCompletionSource<bool>();
				// Subscribed before Unload() so the event cannot be missed. The wait below gives
				// up after 5 seconds at most.
				ModuleAssemblyLoadContext.Unloading += (ctx) => unloadTcs.TrySetResult(true);

				// Командуем выгрузку
				ModuleAssemblyLoadContext.Unload();

				// Ждем подтверждения выгрузки или таймаут 5 секунд
				try { await Task.WhenAny(unloadTcs.Task, Task.Delay(5000)); } catch { }

				ModuleAssemblyLoadContext = null;
			}

			// Обнуляем на всякий случай еще раз
			ModuleClass = null;

			// Запускаем сборщик мусора
			GC.Collect();
			// Collecting again after finalizers run also frees objects they released, and the
			// context can only unload once nothing references it.
			GC.WaitForPendingFinalizers();
			GC.Collect();
		}

		// Подгрузка dll
		public async Task<bool> LoadModule(string InterfaceName, ushort ProtocolNumber, ModBusRTU_Master modBusRTU_Master, CancellationTokenSource cancellationTokenSource_in)
		{
			if (ModuleAssemblyLoadContext != null)
			{
				// CloseConnectFromDevice is async void and cannot be awaited. The 100 ms pause
				// only lets its first steps run.
				CloseConnectFromDevice();
				await Task.Delay(100);
			}

			this.Module_modBusRTU_Master = modBusRTU_Master;

			// 1. Сначала заглушка для сброса stack, чтобы не было конфликта имен "ConnectionContent"
			await MainThread.InvokeOnMainThreadAsync(() =>
			{
				// Window enlarged to 1100x850 for the module and centred with the same formula as
				// the login window.
				MainPage = new ContentPage();

				window.Width = 1100;
				window.Height = 850;
				window.X = (displayInfo.Width / displayInfo.Density - window.Width) / 2;
				window.Y = (displayInfo.Height / displayInfo.Density - window.Height) / 2;
			});

			// Ждем, чтобы UI обновился и применил изменения
			await Task.Delay(100);

			// Only protocol 1 has a module. Any other value returns false, after the page and
			// window have already been replaced.
			if (ProtocolNumber == 1)
			{
				// 2. Загружаем модуль и создаем AppShell
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					// These delegates are the only way the module calls back into the host UI and
					// the Modbus master.
					DorleZo.AppShell.CloseConnect CloseConnect = new DorleZo.AppShell.CloseConnect(CloseConnectFromDevice);
					// connectionContent must already exist here, because its methods are bound
					// now.
					DorleZo.AppShell.SetMessageInConnectionContent SetMessage = new DorleZo.AppShell.SetMessageInConnectionContent(connectionContent.SetMessage);
					DorleZo.AppShell.SetProgressInConnectionContent SetProgress = new DorleZo.AppShell.SetProgressInConnectionContent(connectionContent.SetProgress);
					DorleZo.AppShell.SetButtonTextInConnectionContent SetButtonText = new DorleZo.AppShell.SetButtonTextInConnectionContent(connectionContent.SetButtonText);
					DorleZo.AppShell.CloseConnectionContent CloseContent = new DorleZo.AppShell.CloseConnectionContent(connectionContent.CloseContent);
					DorleZo.AppShell.OpenConnectionContent OpenContent = new DorleZo.AppShell.OpenConnectionContent(CreateFormContent);
					DorleZo.AppShell.SetWindowTypeContent SetWindowType = new DorleZo.AppShell.SetWindowTypeContent(connectionContent.SetTypeWindow);
					DorleZo.AppShell.PasswordContent PasswordContent = new DorleZo.AppShell.PasswordContent(connectionContent.GetPassword);

					DorleZo.DataManager.GetStatusTransfer GetStatusTransfer = new DorleZo.DataManager.GetStatusTransfer(modBusRTU_Master.GetStatusTransfer);
					DorleZo.DataManager.ReadHoldingRegS ReadHoldingRegS = new DorleZo.DataManager.ReadHoldingRegS(modBusRTU_Master.ReadHoldingRegS);
					DorleZo.DataManager.AsyncReadHoldingRegS AsyncReadHoldingRegS = new DorleZo.DataManager.AsyncReadHoldingRegS(modBusRTU_Master.AsyncReadHoldingRegS);
					DorleZo.DataManager.ForceSingleReg ForceSingleReg = new DorleZo.DataManager.ForceSingleReg(modBusRTU_Master.ForceSingleReg);
					DorleZo.DataManager.AsyncForceSingleReg AsyncForceSingleReg = new DorleZo.DataManager.AsyncForceSingleReg(modBusRTU_Master.AsyncForceSingleReg);
					DorleZo.DataManager.ForceMultipleReg ForceMultipleReg = new DorleZo.DataManager.ForceMultipleReg(modBusRTU_Master.ForceMultipleReg);
					DorleZo.DataManager.AsyncForceMultipleReg AsyncForceMultipleReg = new DorleZo.DataManager.AsyncForceMultipleReg(modBusRTU_Master.AsyncForceMultipleReg);

					// Создаем АССАМЛЕЙ ВНЕ конструктора AppShell
					ModuleAssemblyLoadContext = new AssemblyLoadContext("CollectibleContext", true);
					var CurrentAssembly = typeof(DorleZo.AppShell).Assembly;

					// The constructor arguments must match the module AppShell constructor in
					// order and type, since ExactBinding allows no conversions.
					var CurrentAssemblyName = new AssemblyName(CurrentAssembly.FullName);

					// ВАЖНО: AppShell не должен обращаться к App.ModuleClass в своем конструкторе
					ModuleClass = ModuleAssemblyLoadContext
						.LoadFromAssemblyName(CurrentAssemblyName)
						.CreateInstance("DorleZo.AppShell", false, BindingFlags.ExactBinding, null, new object[]
						{
					InterfaceName, Module_modBusRTU_Master.cancellationTokenSource, CloseConnect, DownloadPath, SetMessage, SetProgress, SetButtonText,
					CloseContent, OpenContent, SetWindowType, PasswordContent,
					GetStatusTransfer, ReadHoldingRegS, ForceSingleReg, ForceMultipleReg, AsyncReadHoldingRegS, AsyncForceSingleReg, AsyncForceMultipleReg
						}, null, null);

					// Runs only after ModuleClass is assigned, so code reached from CreateForm may
					// use App.ModuleClass.
					ModuleClass.GetType().GetMethod("CreateForm").Invoke(ModuleClass, null);
				});

				return true;
			}

			return false;
		}

		public void GetErrorConnect()
		{
			// Does nothing when no module is loaded.
			if (ModuleClass != null)
				ModuleClass.GetType().GetMethod("GetErrorConnect").Invoke(ModuleClass, null);
		}

		// Создаем окно ConnectionContent один раз для повторного испльзования
		public CancellationTokenSource CreateFormContent(Page contentPage, string Message)
		{
			// Создаем токен, но не в один Using.
			CancellationTokenSource cts = new CancellationTokenSource();

			// The popup is created later on the UI thread, so connectionContent may still be null
			// when this method returns.
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// Создаем окно ConnectionContent один раз для повторного испльзования
				if (connectionContent == null)
				{
					// Only the first call creates the popup, using its own token source. Later
					// calls still return a new source that is not passed to the popup.
					connectionContent = new ConnectionContent(Message, cts);

					contentPage.ShowPopupAsync(connectionContent, cts.Token);

				}
			});

			return cts;
		}

		// Ошибки, сообщения во время линии отправки и получения данных
		public static void ShowError(string ErrorStr)
		{
			// Запускаем код в UI-потоке
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// connectionContent must exist before ShowError is called.
				connectionContent.SetMessage(ErrorStr);
				connectionContent.SetButtonText("OK");
			});
		}

		protected override Window CreateWindow(IActivationState activationState)
		{
			// Captured once per window. Later centring reuses this snapshot.
			displayInfo = DeviceDisplay.Current.MainDisplayInfo;

			window = base.CreateWindow(activationState);
			// Closing the window goes through the same disconnect and unload path.
			window.Destroying += Window_Destroying;

			// Устанавливаем размер окна
			window.Width = LoginWindowWidth;
			window.Height = LoginWindowHeight;
			window.X = (displayInfo.Width / displayInfo.Density - window.Width) / 2;
			window.Y = (displayInfo.Height / displayInfo.Density - window.Height) / 2;

			return window;
		}

		private void Window_Destroying(object sender, EventArgs e)
		{
			// Uses the static app instance, which the constructor assigns.
			app.CloseConnectFromDevice();
		}
	}
}
