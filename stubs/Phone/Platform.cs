// Stands in for the Xamarin.Forms Android platform (Xamarin.Forms.Platform.Android): the platform
// services, the system resources and the UI thread's message loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PeldaLin.Phone
{
    /// <summary>
    /// The main thread's queue: whoever pumps it (TextPhone.RunUntil) is the main thread.
    /// It is also the main thread's SynchronizationContext, so awaits on the main thread come back to it.
    /// </summary>
    public class MainQueue : SynchronizationContext
    {
        private readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);

        public int ThreadId { get; set; } = -1;

        public bool IsMainThread => Environment.CurrentManagedThreadId == ThreadId;

        public void Enqueue(Action action)
        {
            _actions.Enqueue(action);
            _signal.Release();
        }

        public bool TryDequeue(out Action action) => _actions.TryDequeue(out action);

        public void Wait(TimeSpan timeout) => _signal.Wait(timeout);

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() =>
                {
                    try
                    {
                        d(state);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    public class PhonePlatformServices : IPlatformServices
    {
        private readonly TextPhone _phone;

        public PhonePlatformServices(TextPhone phone)
        {
            _phone = phone;
        }

        public bool IsInvokeRequired => !_phone.Queue.IsMainThread;

        /// <summary>
        /// Always Light here; the Android platform reports the device's own theme setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _phone.Queue.Enqueue(action);

        public Ticker CreateTicker() => new PhoneTicker(_phone);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            // Android's sizes in sp.
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(uri, cancellationToken);
                return await response.Content.ReadAsStreamAsync();
            }
        }

        /// <summary>
        /// Throws here, where the Android platform gives the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on the text phone");

        /// <summary>
        /// Only prints, where the Android platform hands the link to the system to open;
        /// QuitApplication below likewise only prints instead of closing the app.
        /// </summary>
        public void OpenUriAction(Uri uri) => _phone.Print("open uri: " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => _phone.StartTimer(interval, callback);

        public void QuitApplication() => _phone.Print("app quit");

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Every view measures 100 by 40 here, whatever its content or constraints; the Android
            // platform measures the native view.
            return new SizeRequest(new Size(100, 40));
        }
    }

    public class PhoneSystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Empty here, where the Android platform fills it with the built-in device styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// Animation frames every 16 ms, run on the main thread.
    /// </summary>
    public class PhoneTicker : Ticker
    {
        private readonly TextPhone _phone;
        private Timer _timer;

        public PhoneTicker(TextPhone phone)
        {
            _phone = phone;
        }

        protected override void EnableTimer()
        {
            _timer = new Timer(_ => _phone.Queue.Enqueue(() => SendSignals(-1)), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Counts the HTTP requests in flight in this process, so "idle" can wait for the server's answers.
    /// </summary>
    public static class HttpWatch
    {
        private static int _inFlight;
        private static IDisposable _subscription;

        public static int InFlight => Volatile.Read(ref _inFlight);

        public static void Start()
        {
            if (_subscription != null)
            {
                return;
            }
            _subscription = DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                {
                    listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                        {
                            Interlocked.Increment(ref _inFlight);
                        }
                        else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                        {
                            Interlocked.Decrement(ref _inFlight);
                        }
                    }), name => name.StartsWith("System.Net.Http.HttpRequestOut"));
                }
            }));
        }

        private class Observer<T> : IObserver<T>
        {
            private readonly Action<T> _next;

            public Observer(Action<T> next)
            {
                _next = next;
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            public void OnNext(T value) => _next(value);
        }
    }
}
