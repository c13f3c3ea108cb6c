// Stands in for the Android head (PeldaLin.MobileApp.Droid) and the Xamarin.Forms renderers: it sets up the platform and the
// services the head registered, creates the app, and shows its pages as text that a finger drives by number.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DryIoc;
using PeldaLin.MobileApp;
using PeldaLin.MobileApp.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PeldaLin.Phone
{
    public class TextPhone : IDisposable
    {
        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(250);
        private static TextPhone _active;

        private readonly List<object> _dialogs = new List<object>();
        private readonly List<Timer> _timers = new List<Timer>();
        private List<Page> _shown = new List<Page>();
        private List<Entry> _entries = new List<Entry>();
        private DateTime _lastWork = DateTime.UtcNow;
        private bool _disposed;

        public MainQueue Queue { get; } = new MainQueue();

        public Application App { get; private set; }

        /// <summary>What the phone printed besides the screen: services, errors, messages.</summary>
        public List<string> Log { get; } = new List<string>();

        /// <summary>Where the log lines are also written; null for none.</summary>
        public TextWriter Output { get; set; } = Console.Out;

        public string ApiEndpoint { get; set; } = Env("PELDALIN_API") ?? "http://127.0.0.1:5080";

        /// <summary>The WAV file the microphone hears; null or missing: there is no microphone.</summary>
        public string Microphone { get; set; } = Env("PELDALIN_MIC");

        public bool VolumeZero { get; set; } = Env("PELDALIN_VOLUME") == "0";

        public bool HasDialog
        {
            get
            {
                lock (_dialogs)
                {
                    return _dialogs.Count > 0;
                }
            }
        }

        /// <summary>No main-thread work for a moment and no HTTP request in flight.</summary>
        public bool IsIdle => DateTime.UtcNow - _lastWork >= Quiet && HttpWatch.InFlight == 0;

        /// <summary>The app-data folder (PELDALIN_DATA): another folder is another phone. Null: leave the variable as it is.</summary>
        public string DataFolder { get; set; }

        /// <summary>Sets up the platform and the head's services, and starts a fresh app.</summary>
        public void Start()
        {
            if (DataFolder != null)
            {
                Environment.SetEnvironmentVariable("PELDALIN_DATA", DataFolder);
            }
            _active?.Dispose();
            _active = this;
            using (Enter())
            {
                HttpWatch.Start();
                Device.PlatformServices = new PhonePlatformServices(this);
                Device.SetIdiom(TargetIdiom.Phone);
                Ticker.SetDefault(null);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new PhoneSystemResources());
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => AddDialog(a));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (p, a) => AddDialog(a));
                MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (p, a) => AddDialog(a));
                try
                {
                    DependencyService.RegisterSingleton<IAudioManager>(new PhoneAudioManager(this));
                    DependencyService.RegisterSingleton<IAnalyticsService>(new PhoneAnalytics(this));
                    DependencyService.RegisterSingleton<IAdMobService>(new PhoneAdMob(this));
                    Ioc.Container = new Container();
                    DataService.API_ENDPOINT = ApiEndpoint;
                    App = new App();
                    App.DescendantAdded += (s, e) => Hook(e.Element);
                    foreach (var element in App.Descendants())
                    {
                        Hook(element);
                    }
                    App.SendStart();
                }
                catch (Exception ex)
                {
                    Crash(ex);
                }
                Refresh();
                RunPending();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            lock (_timers)
            {
                _timers.ForEach(t => t.Dispose());
                _timers.Clear();
            }
            if (_active == this)
            {
                _active = null;
            }
        }

        /// <summary>Runs main-thread work on this thread until the condition holds; false on timeout.</summary>
        public bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            using (Enter())
            {
                var watch = Stopwatch.StartNew();
                while (true)
                {
                    Refresh();
                    RunPending();
                    if (condition())
                    {
                        return true;
                    }
                    var left = timeout - watch.Elapsed;
                    if (timeout >= TimeSpan.Zero && left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    var poll = TimeSpan.FromMilliseconds(50);
                    Queue.Wait(timeout < TimeSpan.Zero || left > poll ? poll : left);
                }
            }
        }

        /// <summary>Runs main-thread work until the phone is idle (see IsIdle); false on timeout.</summary>
        public bool Settle(TimeSpan timeout) => RunUntil(() => IsIdle, timeout);

        public void Print(string line)
        {
            lock (Log)
            {
                Log.Add(line);
                Output?.WriteLine(line);
            }
        }

        public void Input(string line)
        {
            using (Enter())
            {
                _lastWork = DateTime.UtcNow;
                line = (line ?? "").Trim();
                try
                {
                    Handle(line);
                }
                catch (Exception ex)
                {
                    Crash(ex);
                }
                Refresh();
                RunPending();
            }
        }

        public string Render()
        {
            using (Enter())
            {
                var screen = new Screen();
                try
                {
                    Draw(screen);
                }
                catch (Exception ex)
                {
                    Crash(ex);
                }
                _entries = screen.Entries;
                return screen.Text.ToString();
            }
        }

        internal void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            // Like Device.StartTimer, the timer repeats while the callback returns true and runs
            // the callback on the main thread. Here, though, that thread's work runs only while
            // Start, Input or RunUntil pump the queue, so a callback that falls due between them
            // waits until the next pump.
            timer = new Timer(_ => Queue.Enqueue(() =>
            {
                if (!_disposed && callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
            }), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            lock (_timers)
            {
                _timers.Add(timer);
            }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        private static string Env(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private IDisposable Enter()
        {
            var previous = SynchronizationContext.Current;
            Queue.ThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(Queue);
            return new Exit(() => SynchronizationContext.SetSynchronizationContext(previous));
        }

        private void RunPending()
        {
            while (Queue.TryDequeue(out var action))
            {
                _lastWork = DateTime.UtcNow;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Crash(ex);
                }
                Refresh();
            }
        }

        private void Crash(Exception ex)
        {
            Print("app error: " + ex);
        }

        private void AddDialog(object dialog)
        {
            lock (_dialogs)
            {
                _dialogs.Add(dialog);
            }
        }

        // A renderer completes the scrolls the app asks for.
        private void Hook(Element element)
        {
            if (element is ScrollView scroll)
            {
                // The request's animation flag is ignored: the scroll jumps to its position and
                // reports itself finished at once, where the Android renderer can animate it.
                scroll.ScrollToRequested += (s, e) => Queue.Enqueue(() =>
                {
                    ((IScrollViewController)scroll).SetScrolledPosition(e.ScrollX, e.ScrollY);
                    ((IScrollViewController)scroll).SendScrollFinished();
                });
            }
        }

        // The pages from MainPage down to the one on top.
        private List<Page> Chain()
        {
            var chain = new List<Page>();
            var page = App?.MainPage;
            while (page != null)
            {
                chain.Add(page);
                // Only the current pages of NavigationPage and TabbedPage are followed, so modal
                // pages and other page containers are neither drawn nor sent Appearing, unlike the
                // Xamarin.Forms renderers.
                page = page is NavigationPage nav ? nav.CurrentPage
                    : page is TabbedPage tabs ? tabs.CurrentPage
                    : null;
            }
            return chain;
        }

        // As a renderer: the pages that leave disappear, the pages that come appear.
        private void Refresh()
        {
            try
            {
                var chain = Chain();
                int same = 0;
                while (same < chain.Count && same < _shown.Count && chain[same] == _shown[same])
                {
                    same++;
                }
                if (same == chain.Count && same == _shown.Count)
                {
                    return;
                }
                var old = _shown;
                _shown = chain;
                for (int i = old.Count - 1; i >= same; i--)
                {
                    old[i].SendDisappearing();
                }
                foreach (var page in chain)
                {
                    page.IsPlatformEnabled = true;
                }
                for (int i = same; i < chain.Count; i++)
                {
                    chain[i].SendAppearing();
                }
            }
            catch (Exception ex)
            {
                Crash(ex);
            }
        }

        private void Handle(string line)
        {
            object dialog = null;
            lock (_dialogs)
            {
                dialog = _dialogs.FirstOrDefault();
            }
            if (dialog != null)
            {
                // An empty line shows the dialog again, but answers a prompt with blank text.
                if (line != "" || dialog is PromptArguments)
                {
                    Answer(dialog, line);
                }
                return;
            }
            if (line == "")
            {
                return;
            }
            if (line == "back")
            {
                if (App?.MainPage?.SendBackButtonPressed() != true)
                {
                    Print("(back: nothing to go back to; on a phone the app would close)");
                }
                return;
            }
            var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words[0] == "tab")
            {
                var tabs = Chain().OfType<TabbedPage>().LastOrDefault();
                if (tabs != null && words.Length == 2 && int.TryParse(words[1], out int t) && t >= 1 && t <= tabs.Children.Count)
                {
                    tabs.CurrentPage = tabs.Children[t - 1];
                }
                else
                {
                    Print("(no such tab)");
                }
                return;
            }
            Render();
            if (!int.TryParse(words[0], out int n) || n < 1 || n > _entries.Count)
            {
                Print("(input: N | N text | tab N | back | empty line | quit)");
                return;
            }
            var entry = _entries[n - 1];
            if (!entry.Enabled)
            {
                Print("(" + n + " is disabled)");
                return;
            }
            entry.Act(words.Length == 2 ? words[1] : null);
        }

        private void Answer(object dialog, string line)
        {
            // The back key dismisses a dialog as its cancel button does.
            string lower = line == "back" ? "cancel" : line.ToLowerInvariant();
            if (dialog is AlertArguments alert)
            {
                if (alert.Accept == null || lower == "cancel")
                {
                    Close(dialog);
                    alert.SetResult(false);
                }
                else if (lower == "1" || lower == "ok" || lower == "yes" || lower == alert.Accept.ToLowerInvariant())
                {
                    Close(dialog);
                    alert.SetResult(true);
                }
                else if (lower == "2" || lower == "no" || lower == "cancel" || lower == alert.Cancel?.ToLowerInvariant())
                {
                    Close(dialog);
                    alert.SetResult(false);
                }
                else
                {
                    Print("(answer 1 or 2)");
                }
            }
            else if (dialog is ActionSheetArguments sheet)
            {
                var options = Options(sheet);
                int index = int.TryParse(line, out int k) ? k - 1 : options.FindIndex(o => o.ToLowerInvariant() == lower);
                if (index >= 0 && index < options.Count)
                {
                    Close(dialog);
                    sheet.SetResult(options[index]);
                }
                else if (lower == "0" || lower == "cancel" || lower == sheet.Cancel?.ToLowerInvariant())
                {
                    Close(dialog);
                    sheet.SetResult(sheet.Cancel);
                }
                else
                {
                    Print("(answer with a number)");
                }
            }
            else if (dialog is PromptArguments prompt)
            {
                Close(dialog);
                // The answer is taken as typed: the prompt's initial value and maximum length are
                // not applied, unlike the phone's dialog, which starts from the initial value and
                // limits the length.
                prompt.SetResult(lower == "cancel" ? null : line);
            }
        }

        private void Close(object dialog)
        {
            lock (_dialogs)
            {
                _dialogs.Remove(dialog);
            }
        }

        private static List<string> Options(ActionSheetArguments sheet)
        {
            var options = new List<string>();
            if (sheet.Destruction != null)
            {
                options.Add(sheet.Destruction);
            }
            options.AddRange(sheet.Buttons?.Where(b => b != null) ?? Enumerable.Empty<string>());
            return options;
        }

        private void Draw(Screen s)
        {
            var chain = Chain();
            if (chain.Count == 0)
            {
                s.Line("(no page)");
                return;
            }
            var top = chain[chain.Count - 1];
            s.Line("== " + top.GetType().Name + (string.IsNullOrEmpty(top.Title) ? "" : ": " + top.Title) + " ==");
            var tabs = chain.OfType<TabbedPage>().LastOrDefault();
            if (tabs != null)
            {
                s.Line("tabs: " + string.Join("  ", tabs.Children.Select((c, i) => c == tabs.CurrentPage ? "[" + (i + 1) + " " + c.Title + "]" : (i + 1) + " " + c.Title)));
            }
            if (top is ContentPage content && content.Content != null)
            {
                Walk(content.Content, s, false);
            }

            object dialog;
            lock (_dialogs)
            {
                dialog = _dialogs.FirstOrDefault();
            }
            if (dialog is AlertArguments alert)
            {
                s.Line("-- alert: " + alert.Title + " --");
                s.Line(alert.Message);
                s.Line(alert.Accept == null ? "answer: any line = " + alert.Cancel : "answer: 1 = " + alert.Accept + ", 2 = " + alert.Cancel);
            }
            else if (dialog is ActionSheetArguments sheet)
            {
                s.Line("-- action sheet: " + sheet.Title + " --");
                var options = Options(sheet);
                for (int i = 0; i < options.Count; i++)
                {
                    s.Line("answer " + (i + 1) + " = " + options[i]);
                }
                if (sheet.Cancel != null)
                {
                    s.Line("answer 0 = " + sheet.Cancel);
                }
            }
            else if (dialog is PromptArguments prompt)
            {
                s.Line("-- prompt: " + prompt.Title + " --");
                s.Line(prompt.Message);
                s.Line("answer: the text (" + prompt.Accept + "), or \"cancel\" (" + prompt.Cancel + ")");
            }
        }

        private void Walk(Element e, Screen s, bool quiet)
        {
            if (e is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            var taps = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps != null && taps.Count > 0)
            {
                var view = (View)e;
                bool enabled = view.IsEnabled && taps.Any(t => t.Command == null || t.Command.CanExecute(t.CommandParameter));
                s.Add("tap: " + Summary(view), enabled, _ => taps.ForEach(t => t.SendTapped(view)));
                quiet = true;
            }
            switch (e)
            {
                case Label label:
                    var text = label.Text ?? label.FormattedText?.ToString();
                    if (!quiet && !string.IsNullOrEmpty(text))
                    {
                        s.Line(text);
                    }
                    return;
                case Button button:
                    bool canRun = button.IsEnabled && (button.Command == null || button.Command.CanExecute(button.CommandParameter));
                    // Only Clicked and the command run; Pressed and Released are not raised,
                    // unlike a touch on the phone's button.
                    s.Add("button \"" + button.Text + "\"", canRun, _ => button.SendClicked());
                    return;
                case ImageButton image:
                    bool canTap = image.IsEnabled && (image.Command == null || image.Command.CanExecute(image.CommandParameter));
                    s.Add("image button (" + SourceName(image.Source) + ")", canTap, _ => image.SendClicked());
                    return;
                case Editor editor:
                    s.Add("editor " + Typed(editor.Text, editor.Placeholder), editor.IsEnabled && !editor.IsReadOnly, t => Type(s, editor, t));
                    return;
                case Picker picker:
                    var items = string.Join(" | ", picker.Items.Select((item, i) => (i + 1) + " " + item));
                    var chosen = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? "\"" + picker.Items[picker.SelectedIndex] + "\"" : "(none" + (string.IsNullOrEmpty(picker.Title) ? "" : ": " + picker.Title) + ")";
                    s.Add("picker " + chosen + " of: " + items, picker.IsEnabled, t => Pick(picker, t));
                    return;
                case Switch toggle:
                    s.Add("switch " + (toggle.IsToggled ? "on" : "off"), toggle.IsEnabled, _ => toggle.IsToggled = !toggle.IsToggled);
                    return;
                case CheckBox check:
                    s.Add("check box " + (check.IsChecked ? "on" : "off"), check.IsEnabled, _ => check.IsChecked = !check.IsChecked);
                    return;
                case ActivityIndicator busy:
                    if (!quiet && busy.IsRunning)
                    {
                        s.Line("(busy)");
                    }
                    return;
                case PeldaLin.MobileApp.Controls.PercentBarAnimatedView bar:
                    // The app's share bar, drawn as ten cells and its percentage.
                    var share = bar.Value ?? 0;
                    s.Line("[" + new string('#', (int)Math.Round(share * 10)).PadRight(10, '-') + "] " + Math.Round(share * 100) + "%");
                    return;
                case ListView list:
                    DrawList(list, s);
                    return;
                case TableView table:
                    DrawTable(table, s);
                    return;
            }
            foreach (var child in e.LogicalChildren.ToList())
            {
                Walk(child, s, quiet);
            }
        }

        private void DrawList(ListView list, Screen s)
        {
            if (list.IsRefreshing)
            {
                s.Line("(refreshing)");
            }
            else if (list.IsPullToRefreshEnabled && list.RefreshAllowed)
            {
                s.Add("pull to refresh", list.IsEnabled, _ => ((IListViewController)list).SendRefreshing());
            }
            var cells = list.TemplatedItems;
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = (ViewCell)cells[i];
                int index = i;
                s.Add("row: " + Summary(cell.View), list.IsEnabled && cell.IsEnabled, _ => list.NotifyRowTapped(index, cell));
                Walk(cell.View, s, true);
            }
        }

        private void DrawTable(TableView table, Screen s)
        {
            foreach (var section in table.Root)
            {
                if (!string.IsNullOrEmpty(section.Title))
                {
                    s.Line("-- " + section.Title + " --");
                }
                foreach (ViewCell cell in section)
                {
                    Walk(cell.View, s, false);
                }
            }
        }

        private void Type(Screen s, InputView input, string text)
        {
            if (text == null)
            {
                Print("(type with: N text)");
                return;
            }
            // Only the text is set: the editor is not focused, and Completed is not raised as it
            // is on the phone when the editor loses focus.
            input.Text = text;
        }

        private void Pick(Picker picker, string choice)
        {
            int index = choice == null ? -1
                : int.TryParse(choice, out int k) ? k - 1
                : picker.Items.ToList().FindIndex(i => string.Equals(i, choice, StringComparison.OrdinalIgnoreCase));
            if (index >= 0 && index < picker.Items.Count)
            {
                picker.SelectedIndex = index;
            }
            else
            {
                Print("(pick with: N item-number or N item-text)");
            }
        }

        private static string Typed(string text, string placeholder)
        {
            return string.IsNullOrEmpty(text) ? "(empty" + (string.IsNullOrEmpty(placeholder) ? "" : ": " + placeholder) + ")" : "\"" + text + "\"";
        }

        // The texts and images a tap target or row shows, without those of its own tappable parts.
        private static string Summary(Element root)
        {
            var parts = new List<string>();
            Collect(root, parts, true);
            return string.Join(" | ", parts);
        }

        private static void Collect(Element e, List<string> parts, bool root)
        {
            if (e is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            if (!root && ((e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().Any() == true
                || e is Button || e is ImageButton || e is InputView || e is Picker || e is Switch || e is CheckBox))
            {
                return;
            }
            if (e is Label label)
            {
                var text = label.Text ?? label.FormattedText?.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    parts.Add(text);
                }
                return;
            }
            if (e is Image image)
            {
                parts.Add(SourceName(image.Source));
                return;
            }
            foreach (var child in e.LogicalChildren.ToList())
            {
                Collect(child, parts, false);
            }
        }

        private static string SourceName(ImageSource source)
        {
            switch (source)
            {
                case null:
                    return "no image";
                case FileImageSource file:
                    return file.File;
                default:
                    return source.GetType().Name;
            }
        }

        private class Entry
        {
            public bool Enabled;
            public Action<string> Act;
        }

        private class Screen
        {
            public readonly StringBuilder Text = new StringBuilder();
            public readonly List<Entry> Entries = new List<Entry>();
            public void Line(string line)
            {
                Text.AppendLine(line);
            }

            public void Add(string what, bool enabled, Action<string> act)
            {
                Entries.Add(new Entry { Enabled = enabled, Act = act });
                Line("[" + Entries.Count + "] " + what + (enabled ? "" : " (disabled)"));
            }
        }

        private class Exit : IDisposable
        {
            private readonly Action _exit;

            public Exit(Action exit)
            {
                _exit = exit;
            }

            public void Dispose() => _exit();
        }
    }
}
