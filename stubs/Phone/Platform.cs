// Stand-in for the phone and for Xamarin.Forms' platform: what a platform head gives the app
// (the one UI thread, timers, the animation ticker, named sizes, system resources, and
// Application.Properties kept in a file in the app's data folder).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BRAVOVIO.Phone
{
    /// <summary>
    /// The stand-in's one UI thread. It counts the work queued on it and the async void handlers
    /// that have not finished, so that the phone can tell when the app is idle.
    /// </summary>
    public class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;
        int _queued;
        int _operations;

        public UiThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;
        public int Operations => _operations;
        public bool HasWork => _queued > 0;
        public bool TickerRunning { get; set; }
        public List<string> Errors { get; } = new List<string>();

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // On a phone this would end the app; here it is shown on the next screen.
                    Errors.Add(e.GetType().Name + ": " + e.Message);
                }
                finally
                {
                    Interlocked.Decrement(ref _queued);
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref _queued);
            _queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Invoke(() => d(state));
        }

        public override void OperationStarted() => Interlocked.Increment(ref _operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref _operations);
        public override SynchronizationContext CreateCopy() => this;

        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrent)
            {
                return func();
            }
            T result = default(T);
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, null);
                done.Wait();
            }
            if (error != null)
            {
                throw error;
            }
            return result;
        }

        public void Invoke(Action action) => Invoke(() => { action(); return 0; });
    }

    class PlatformServices : IPlatformServices
    {
        readonly UiThread _ui;
        bool _packageLoaded;

        public PlatformServices(UiThread ui)
        {
            _ui = ui;
        }

        public bool IsInvokeRequired => !_ui.IsCurrent;
        /// <summary>
        /// RuntimePlatform is always Device.Android and RequestedTheme always Light here, where a
        /// real platform reports its own kind and the device's theme setting.
        /// </summary>
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => _ui.Post(_ => action(), null);
        public Ticker CreateTicker() => new PhoneTicker(_ui);
        /// <summary>
        /// The assemblies of the app's package, loaded as a phone loads them, so that the XAML
        /// parser finds the XML namespaces that they define.
        /// </summary>
        public Assembly[] GetAssemblies()
        {
            if (!_packageLoaded)
            {
                _packageLoaded = true;
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                {
                    try { Assembly.Load(AssemblyName.GetAssemblyName(file)); }
                    catch (Exception) { }
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies();
        }
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();
        /// <summary>
        /// Device.OpenUri throws here, where a real platform hands the URI to another app such as
        /// the browser.
        /// </summary>
        public void OpenUriAction(Uri uri) => throw new NotSupportedException("The phone stand-in opens no other app.");
        public void QuitApplication() { }
        /// <summary>
        /// Every native view measures as zero size here, where a real platform measures its native
        /// control.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                default: return 14;
            }
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _ui.Post(__ =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }, null), null, interval, interval);
        }
    }

    /// <summary>
    /// Drives Xamarin.Forms animations on the UI thread, about sixty times a second.
    /// </summary>
    class PhoneTicker : Ticker
    {
        readonly UiThread _ui;
        Timer _timer;

        public PhoneTicker(UiThread ui)
        {
            _ui = ui;
        }

        protected override void EnableTimer()
        {
            _ui.TickerRunning = true;
            _timer = new Timer(_ => _ui.Post(__ => SendSignals(), null), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _ui.TickerRunning = false;
        }
    }

    /// <summary>
    /// The app's own storage, where Xamarin.Forms caches downloaded images: a folder in the app's
    /// data folder.
    /// </summary>
    class AppStorage : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRAVOVIO.storage", path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// The dictionary is empty, so the Device.Styles keys that a real platform supplies, such
        /// as BodyStyle, are missing here.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// Keeps Application.Properties in a file in the app's data folder, so they survive a restart.
    /// </summary>
    class PropertiesStore : IDeserializer
    {
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRAVOVIO.properties.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(FilePath))
            {
                // Values read back take Json.NET's types, such as long for a whole number, rather
                // than the types that were saved, which Xamarin.Forms' own store keeps.
                properties = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath));
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(properties));
            return Task.CompletedTask;
        }
    }
}
