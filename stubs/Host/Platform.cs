// Stands in for what a desktop platform's build of MAUI sets up for the app: the device (a Windows
// desktop) and its display (1920x1080 at density 1), the file picker (the user types the path), the
// file that picker returns (opened from disk), alerts (the keyed service MAUI sends DisplayAlert
// to), and handlers for the window and the pages it shows, which draw nothing.
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace Host
{
	static class Platform
	{
		/// <summary>Sets the device, the display and the file picker, as a platform's own code does.</summary>
		public static void Install(Screen screen)
		{
			SetInternal(typeof(DeviceInfo), "SetCurrent", new Desktop());
			SetInternal(typeof(DeviceDisplay), "SetCurrent", new Display());
			SetInternal(typeof(FilePicker), "SetDefault", new TypedPathPicker(screen));
		}

		static void SetInternal(Type type, string method, object value) =>
			type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { value });

		static Func<string, FileResult> newFile;

		/// <summary>A picked file. The portable FileResult cannot open itself; a platform's one opens
		/// the file from its path, and so does this subclass (made at run time: the method it
		/// overrides is internal to MAUI).</summary>
		public static FileResult File(string path)
		{
			if (newFile == null)
			{
				var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("HostFiles"), AssemblyBuilderAccess.Run);
				foreach (var name in new[] { "Microsoft.Maui.Essentials", typeof(Platform).Assembly.GetName().Name })
					assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(IgnoresAccessChecksToAttribute).GetConstructor(new[] { typeof(string) }), new object[] { name }));
				var type = assembly.DefineDynamicModule("HostFiles").DefineType("PathFileResult", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));
				var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) });
				var il = ctor.GetILGenerator();
				il.Emit(OpCodes.Ldarg_0);
				il.Emit(OpCodes.Ldarg_1);
				il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor(new[] { typeof(string) }));
				il.Emit(OpCodes.Ret);
				var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic);
				var open = type.DefineMethod(baseOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task<Stream>), Type.EmptyTypes);
				il = open.GetILGenerator();
				il.Emit(OpCodes.Ldarg_0);
				il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath)).GetMethod);
				il.Emit(OpCodes.Call, typeof(Platform).GetMethod(nameof(OpenRead), BindingFlags.Static | BindingFlags.NonPublic));
				il.Emit(OpCodes.Ret);
				type.DefineMethodOverride(open, baseOpen);
				var created = type.CreateType();
				newFile = p => (FileResult)Activator.CreateInstance(created, p);
			}
			return newFile(path);
		}

		internal static Task<Stream> OpenRead(string path) => Task.FromResult<Stream>(System.IO.File.OpenRead(path));
	}

	sealed class Desktop : IDeviceInfo
	{
		public string Model => "PC";
		public string Manufacturer => "PC";
		public string Name => Environment.MachineName;
		public string VersionString => "10.0.19041";
		public Version Version => new Version(10, 0, 19041);
		public DevicePlatform Platform => DevicePlatform.WinUI;
		public DeviceIdiom Idiom => DeviceIdiom.Desktop;
		public DeviceType DeviceType => DeviceType.Physical;
	}

	sealed class Display : IDeviceDisplay
	{
		public bool KeepScreenOn { get; set; }
		public DisplayInfo MainDisplayInfo => new DisplayInfo(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
		public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
	}

	sealed class TypedPathPicker : IFilePicker
	{
		readonly Screen screen;

		public TypedPathPicker(Screen screen) => this.screen = screen;

		public Task<FileResult> PickAsync(PickOptions options = null) => screen.AskFile(options?.PickerTitle);

		public async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
		{
			var file = await PickAsync(options);
			return file == null ? Array.Empty<FileResult>() : new[] { file };
		}
	}

	/// <summary>The app's services, and the alert service under the key MAUI looks for.</summary>
	sealed class PlatformServices : IServiceProvider, IKeyedServiceProvider
	{
		const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
		readonly IServiceProvider app;
		readonly Func<Page, AlertArguments, Task<bool>> alert;

		public PlatformServices(IServiceProvider app, Func<Page, AlertArguments, Task<bool>> alert)
		{
			this.app = app;
			this.alert = alert;
		}

		public object GetService(Type type) => app.GetService(type);

		public object GetKeyedService(Type type, object key) =>
			AlertKey.Equals(key) && type == typeof(Func<Page, AlertArguments, Task<bool>>) ? alert : ((IKeyedServiceProvider)app).GetKeyedService(type, key);

		public object GetRequiredKeyedService(Type type, object key) =>
			GetKeyedService(type, key) ?? throw new InvalidOperationException("No service " + type + " under " + key);
	}

	sealed class WindowHandler : ElementHandler<IWindow, object>
	{
		public WindowHandler(IMauiContext context) : base(new PropertyMapper<IWindow, WindowHandler>()) => SetMauiContext(context);

		protected override object CreatePlatformElement() => new object();
	}

	sealed class PageHandler : ViewHandler<IView, object>
	{
		public PageHandler(IMauiContext context) : base(new PropertyMapper<IView, PageHandler>()) => SetMauiContext(context);

		protected override object CreatePlatformView() => new object();
	}
}

namespace System.Runtime.CompilerServices
{
	/// <summary>Read by the runtime: lets the file subclass above override a member internal to MAUI and call this assembly.</summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	sealed class IgnoresAccessChecksToAttribute : Attribute
	{
		public IgnoresAccessChecksToAttribute(string assemblyName) { }
	}
}
