using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using PeldaLin.Phone;
using Xunit;

namespace PeldaLin.Tests
{
    /// <summary>
    /// Starts the API server stand-in in this process on a free loopback port.
    /// </summary>
    public static class TestServer
    {
        public static string Start(params string[] args) => Up(Down(), args);

        /// <summary>Starts the server at the address given and waits until it answers.</summary>
        public static string Up(string url, params string[] args)
        {
            int port = new Uri(url).Port;
            var main = typeof(PeldaLin.Server.Store).Assembly.EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { "--urls", url }.Concat(args).ToArray() })) { IsBackground = true }.Start();
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return url;
                }
                catch (SocketException) when (watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>A loopback address that nothing listens on: the server is down.</summary>
        public static string Down()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}";
        }
    }

    /// <summary>
    /// One text phone running the app, driven as a user would: by what the screen shows. It keeps
    /// the requests the app sends and what the stand-ins print (store, e-mail, launcher).
    /// </summary>
    public sealed class AppDriver : IDisposable
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        static readonly List<KeyValuePair<string, byte[]>> _sent = new List<KeyValuePair<string, byte[]>>();
        static IDisposable _watch;

        readonly StringWriter _printed = new StringWriter();
        readonly TextWriter _console = Console.Out;

        public TextPhone Phone { get; }
        public string Folder { get; }

        public AppDriver(string api, string folder = null, string microphone = null, bool volumeZero = false, Action<string> beforeStart = null)
        {
            Watch();
            Folder = folder ?? Directory.CreateTempSubdirectory("peldalin").FullName;
            Phone = new TextPhone { DataFolder = Folder, ApiEndpoint = api, Microphone = microphone, VolumeZero = volumeZero, Output = null };
            Console.SetOut(TextWriter.Synchronized(_printed));
            beforeStart?.Invoke(Folder);
            Phone.Start();
            Phone.Settle(Wait);
        }

        public string Screen => Phone.Render();

        /// <summary>What the stand-ins printed and the phone logged.</summary>
        public string Printed => _printed + string.Join("\n", Phone.Log);

        public void WaitFor(string text)
        {
            Assert.True(Phone.RunUntil(() => Screen.Contains(text), Wait), $"never showed \"{text}\":\n{Screen}");
        }

        public void WaitForPrinted(string text)
        {
            Assert.True(Phone.RunUntil(() => Printed.Contains(text), Wait), $"never printed \"{text}\":\n{Printed}");
        }

        /// <summary>Taps, toggles, types into or picks in the nth numbered entry whose line holds the text.</summary>
        public void Tap(string what, string input = null, int nth = 1)
        {
            WaitFor(what);
            var line = Screen.Split('\n').Where(l => l.Contains(what) && Regex.IsMatch(l, @"^\[\d+\]")).ElementAt(nth - 1);
            Assert.DoesNotContain("(disabled)", line);
            Input(Regex.Match(line, @"^\[(\d+)\]").Groups[1].Value + (input == null ? "" : " " + input));
        }

        /// <summary>The numbered line that holds the text.</summary>
        public string Entry(string what)
        {
            WaitFor(what);
            return Screen.Split('\n').First(l => l.Contains(what) && Regex.IsMatch(l, @"^\[\d+\]"));
        }

        /// <summary>Answers the dialog that shows the text with the line given.</summary>
        public void Answer(string dialogText, string line)
        {
            Assert.True(Phone.RunUntil(() => Phone.HasDialog && Screen.Contains(dialogText), Wait), $"no dialog \"{dialogText}\":\n{Screen}");
            Input(line);
        }

        public void Input(string line)
        {
            Phone.Input(line);
            Phone.Settle(Wait);
        }

        /// <summary>The last request the app sent to the path, read as the server reads it.</summary>
        public static T LastSent<T>(string path)
        {
            lock (_sent)
            {
                var body = _sent.Last(m => m.Key.EndsWith(path)).Value;
                using (var reader = new BsonDataReader(new MemoryStream(body)))
                {
                    return new JsonSerializer().Deserialize<T>(reader);
                }
            }
        }

        public static int SentCount(string path)
        {
            lock (_sent)
            {
                return _sent.Count(m => m.Key.EndsWith(path));
            }
        }

        public void Dispose()
        {
            Phone.Dispose();
            Console.SetOut(_console);
        }

        private static void Watch()
        {
            if (_watch != null) return;
            _watch = DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
            {
                if (listener.Name != "HttpHandlerDiagnosticListener") return;
                listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                {
                    if (e.Key != "System.Net.Http.HttpRequestOut.Start") return;
                    var request = (HttpRequestMessage)e.Value.GetType().GetProperty("Request").GetValue(e.Value);
                    lock (_sent)
                    {
                        _sent.Add(new KeyValuePair<string, byte[]>(request.RequestUri.AbsolutePath, request.Content.ReadAsByteArrayAsync().Result));
                    }
                }), name => name.StartsWith("System.Net.Http.HttpRequestOut"));
            }));
        }

        private class Observer<T> : IObserver<T>
        {
            readonly Action<T> _next;
            public Observer(Action<T> next) => _next = next;
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(T value) => _next(value);
        }
    }
}
