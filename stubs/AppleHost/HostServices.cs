// Stand-in for the parts of the OS that MAUI's Essentials and dispatcher reach on a Mac: the main thread with its
// queue and timers, preferences in a file, the app's folders, app and device information, and the console in place
// of the system's dialogs (file pickers, launcher, browser).
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace UIKit
{
    /// <summary>One thread with a queue: the app's main thread.</summary>
    public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> queue = new();
        Thread? thread;

        public static HostDispatcher Start()
        {
            var dispatcher = new HostDispatcher();
            dispatcher.thread = new Thread(() =>
            {
                foreach (var action in dispatcher.queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception exception) { Console.Error.WriteLine($"Unhandled on the main thread: {exception}"); }
                }
            }) { IsBackground = true, Name = "Main thread" };
            dispatcher.thread.Start();
            DispatcherProvider.SetCurrent(dispatcher);
            return dispatcher;
        }

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        public bool Dispatch(Action action)
        {
            queue.Add(() => { SynchronizationContext.SetSynchronizationContext(context); action(); });
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer(this);

        /// <summary>
        /// Gives this dispatcher on every thread, whereas MAUI's GetForCurrentThread gives null on
        /// a thread that has no dispatcher of its own.
        /// </summary>
        public IDispatcher? GetForCurrentThread() => this;

        SynchronizationContext context => field ??= new MainThreadContext(this);

        /// <summary>
        /// Send is not overridden, so the base class runs the callback at once on the calling
        /// thread; the UIKit context instead runs it on the main thread.
        /// </summary>
        sealed class MainThreadContext(HostDispatcher dispatcher) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));
        }

        sealed class Timer(HostDispatcher dispatcher) : IDispatcherTimer
        {
            System.Threading.Timer? timer;
            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => timer is not null;
            public event EventHandler? Tick;

            public void Start()
            {
                Stop();
                timer = new System.Threading.Timer(_ => dispatcher.Dispatch(() =>
                {
                    if (!IsRunning) return;
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop()
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }

    /// <summary>The console stands in for the system's dialogs: a question is answered by the next input line.</summary>
    public static class ConsoleDialog
    {
        static readonly BlockingCollection<TaskCompletionSource<string?>> waiting = new();

        public static Task<string?> AskAsync(string question)
        {
            Console.WriteLine(question);
            var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiting.Add(answer);
            return answer.Task;
        }

        /// <summary>Reads standard input line by line, answering open questions, until it closes.</summary>
        public static void RunUntilInputCloses()
        {
            string? line;
            while ((line = Console.In.ReadLine()) is not null)
            {
                if (waiting.TryTake(out var answer))
                    answer.SetResult(line);
            }
            while (waiting.TryTake(out var answer))
                answer.SetResult(null);
        }
    }

    /// <summary>Implementations of the Essentials that throw on plain .NET until the host sets them, and the display stand-in.</summary>
    public static class StandInEssentials
    {
        public static void Install()
        {
            var appInfo = new AppInformation();
            var preferences = new FilePreferences(Path.Combine(AppData, "preferences.json"));
            Set(typeof(FileSystem), "SetCurrent", new Folders());
            Set(typeof(AppInfo), "SetCurrent", appInfo);
            Set(typeof(Preferences), "SetDefault", preferences);
            Set(typeof(DeviceInfo), "SetCurrent", new Device());
            Set(typeof(Launcher), "SetDefault", new ConsoleLauncher());
            Set(typeof(Browser), "SetDefault", new ConsoleLauncher());
            Set(typeof(FilePicker), "SetDefault", new ConsoleFilePicker());
            var tracking = typeof(VersionTracking).Assembly.GetType("Microsoft.Maui.ApplicationModel.VersionTrackingImplementation")!;
            Set(typeof(VersionTracking), "SetDefault", Activator.CreateInstance(tracking, preferences, appInfo)!);
            VersionTracking.Track();
            System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
                name.EndsWith("/CoreGraphics", StringComparison.Ordinal) ? System.Runtime.InteropServices.NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libCoreGraphicsStandIn.so")) : 0;
        }

        static void Set(Type type, string method, object implementation) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);

        static string AppData => field ??= Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ObroZa")).FullName;

        sealed class Folders : IFileSystem
        {
            public string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppData, "Cache")).FullName;
            public string AppDataDirectory => AppData;
            public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
            public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
        }

        /// <summary>
        /// Name and PackageName both come from the entry assembly's name and the theme is always
        /// Light, while MAUI on Apple platforms reads the bundle's name and identifier and the
        /// system's theme.
        /// </summary>
        sealed class AppInformation : IAppInfo
        {
            static readonly AssemblyName Entry = (Assembly.GetEntryAssembly() ?? typeof(AppInformation).Assembly).GetName();
            public string PackageName => Entry.Name!;
            public string Name => Entry.Name!;
            public string VersionString => Version.ToString(3);
            public Version Version => Entry.Version ?? new Version(1, 0, 0);
            public string BuildString => Version.Build.ToString();
            public void ShowSettingsUI() => Console.WriteLine("Settings are not shown on this host.");
            public AppTheme RequestedTheme => AppTheme.Light;
            public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
            public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        }

        /// <summary>
        /// Fixed model and OS version 14.0, where MAUI reports the machine's model and the running
        /// OS version.
        /// </summary>
        sealed class Device : IDeviceInfo
        {
            public string Model => "MacCatalyst stand-in";
            public string Manufacturer => "Apple";
            public string Name => Environment.MachineName;
            public string VersionString => Version.ToString();
            public Version Version => new(14, 0);
            public DevicePlatform Platform => DevicePlatform.MacCatalyst;
            public DeviceIdiom Idiom => DeviceIdiom.Desktop;
            public DeviceType DeviceType => DeviceType.Physical;
        }

        /// <summary>Preferences kept as JSON text in one file, so they survive a restart.</summary>
        sealed class FilePreferences(string path) : IPreferences
        {
            readonly Dictionary<string, string> values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : new();

            static string Key(string key, string? sharedName) => sharedName is null ? key : $"{sharedName}:{key}";

            public bool ContainsKey(string key, string? sharedName = null) { lock (values) return values.ContainsKey(Key(key, sharedName)); }
            public void Remove(string key, string? sharedName = null) => Change(() => values.Remove(Key(key, sharedName)));
            /// <summary>
            /// Clears every key whatever sharedName is given, unlike MAUI's Preferences.Clear,
            /// which with a shared name empties only that named store.
            /// </summary>
            public void Clear(string? sharedName = null) => Change(() => values.Clear());
            public void Set<T>(string key, T value, string? sharedName = null) => Change(() => values[Key(key, sharedName)] = JsonSerializer.Serialize(value));

            public T Get<T>(string key, T defaultValue, string? sharedName = null)
            {
                lock (values)
                    return values.TryGetValue(Key(key, sharedName), out var json) ? JsonSerializer.Deserialize<T>(json)! : defaultValue;
            }

            void Change(Action change)
            {
                lock (values)
                {
                    change();
                    File.WriteAllText(path, JsonSerializer.Serialize(values));
                }
            }
        }

        /// <summary>Launcher and browser: the address is printed for the user to open.</summary>
        sealed class ConsoleLauncher : ILauncher, IBrowser
        {
            static Task<bool> Print(string what)
            {
                Console.WriteLine($"OPEN: {what}");
                return Task.FromResult(true);
            }

            /// <summary>
            /// Always true here; MAUI asks the system whether some app can open the address.
            /// </summary>
            public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
            public Task<bool> OpenAsync(Uri uri) => Print(uri.ToString());
            public Task<bool> OpenAsync(OpenFileRequest request) => Print(request.File!.FullPath);
            public Task<bool> TryOpenAsync(Uri uri) => Print(uri.ToString());
            public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Print(uri.ToString());
        }

        /// <summary>File picker: the path (or several, separated by ';') is typed on the console; an empty line cancels.</summary>
        sealed class ConsoleFilePicker : IFilePicker
        {
            public async Task<FileResult?> PickAsync(PickOptions? options = null) => (await PickMultipleAsync(options)).FirstOrDefault();

            /// <summary>
            /// PickOptions.FileTypes is ignored, so any typed path is accepted, unlike the system
            /// picker, which offers only files of the given types.
            /// </summary>
            public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
            {
                var answer = await ConsoleDialog.AskAsync($"PICK FILE: {options?.PickerTitle}");
                return string.IsNullOrWhiteSpace(answer) ? [] : answer.Split(';').Select(path => new FileResult(Path.GetFullPath(path)));
            }
        }
    }
}
