// Stand-in for the device APIs of Xamarin.Essentials, whose served build throws off a phone. Only
// the members the app calls: preferences are kept in a file in the app-data folder, and e-mail and
// the launcher print what they would send or open.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public static class FileSystem
    {
        public const string DataVariable = "PELDALIN_DATA";

        /// <summary>
        /// The folder named by PELDALIN_DATA, else LocalApplicationData/PeldaLin; created if
        /// missing.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                // Unlike Xamarin.Essentials, which gives the app's own data folder on the device,
                // the folder here comes from the environment or the user profile.
                var folder = Environment.GetEnvironmentVariable(DataVariable);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrEmpty(root))
                    {
                        root = Path.GetTempPath();
                    }
                    folder = Path.Combine(root, "PeldaLin");
                }
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }

    /// <summary>
    /// Key/value settings in preferences.xml in the app-data folder. The file is read on every Get
    /// and rewritten on every Set or Remove, so values survive a restart.
    /// </summary>
    public static class Preferences
    {
        private const string FileName = "preferences.xml";
        private static readonly object _sync = new object();

        public static string Get(string key, string defaultValue)
        {
            return Read(key, out var text) ? text : defaultValue;
        }

        public static bool Get(string key, bool defaultValue)
        {
            return Read(key, out var text) && bool.TryParse(text, out var value) ? value : defaultValue;
        }

        public static int Get(string key, int defaultValue)
        {
            return Read(key, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : defaultValue;
        }

        public static DateTime Get(string key, DateTime defaultValue)
        {
            // Stored as DateTime.ToBinary, which keeps the Kind (UTC or local).
            return Read(key, out var text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? DateTime.FromBinary(value)
                : defaultValue;
        }

        /// <summary>
        /// Setting a null string removes the key.
        /// </summary>
        public static void Set(string key, string value)
        {
            Write(key, value);
        }

        public static void Set(string key, bool value)
        {
            Write(key, value ? "True" : "False");
        }

        public static void Set(string key, int value)
        {
            Write(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void Set(string key, DateTime value)
        {
            Write(key, value.ToBinary().ToString(CultureInfo.InvariantCulture));
        }

        public static void Remove(string key)
        {
            Write(key, null);
        }

        private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, FileName);

        private static bool Read(string key, out string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            lock (_sync)
            {
                return Load(FilePath).TryGetValue(key, out value);
            }
        }

        private static void Write(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            lock (_sync)
            {
                var path = FilePath;
                var values = Load(path);
                if (value == null)
                {
                    if (!values.Remove(key))
                    {
                        return;
                    }
                }
                else
                {
                    values[key] = value;
                }

                var document = new XDocument(new XElement("preferences",
                    values.OrderBy(p => p.Key, StringComparer.Ordinal)
                        .Select(p => new XElement("entry", new XAttribute("key", p.Key), p.Value))));
                // Written beside the file and then moved over it, so a reader never sees half a
                // file.
                var temporary = path + ".tmp";
                // Entitized line breaks keep a value's \r and \n exactly.
                var settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
                using (var writer = XmlWriter.Create(temporary, settings))
                {
                    document.Save(writer);
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temporary, path);
            }
        }

        private static Dictionary<string, string> Load(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path))
            {
                return values;
            }
            foreach (var entry in XDocument.Load(path, LoadOptions.PreserveWhitespace).Root.Elements("entry"))
            {
                var key = (string)entry.Attribute("key");
                if (key != null)
                {
                    values[key] = entry.Value;
                }
            }
            return values;
        }
    }

    public static class AppInfo
    {
        /// <summary>
        /// A fixed value here; Xamarin.Essentials reads the installed package's version.
        /// </summary>
        public static string VersionString => "1.0.0";
    }

    public readonly struct DevicePlatform
    {
        private readonly string _name;

        private DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => _name;
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Fixed values here; Xamarin.Essentials reads the platform, OS version and model of the
        /// device it runs on.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;

        public static string VersionString => "11";

        public static string Model => "text phone";
    }

    public static class MainThread
    {
        /// <summary>
        /// Runs the action on the main thread (at once if already on it); the task completes when
        /// it has run, with its exception if it threw.
        /// </summary>
        public static Task InvokeOnMainThreadAsync(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            return InvokeOnMainThreadAsync(() =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Starts the function on the main thread; the task completes when the function's task
        /// does.
        /// </summary>
        public static Task InvokeOnMainThreadAsync(Func<Task> function)
        {
            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            async void Run()
            {
                try
                {
                    await function();
                    completion.TrySetResult(true);
                }
                catch (OperationCanceledException)
                {
                    completion.TrySetCanceled();
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            }

            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(Run);
            }
            else
            {
                Run();
            }
            return completion.Task;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public List<string> To { get; set; } = new List<string>();
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            // Only prints and completes; Xamarin.Essentials opens the mail composer and throws
            // FeatureNotSupportedException where composing is not supported.
            Console.WriteLine("[email] compose");
            Console.WriteLine("To: " + string.Join(", ", message.To ?? new List<string>()));
            Console.WriteLine("Subject: " + message.Subject);
            Console.WriteLine(message.Body);
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }
            Console.WriteLine("[launcher] open " + new Uri(uri).AbsoluteUri);
            return Task.CompletedTask;
        }
    }
}
