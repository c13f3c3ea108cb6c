// Stands in for the phone's launcher and screen: starts the app on the text phone and drives it from the keyboard.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PeldaLin.Phone
{
    public static class Program
    {
        public static void Main()
        {
            var phone = new TextPhone();
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null)
                {
                    lines.Add(read);
                }
                lines.CompleteAdding();
            });
            reader.IsBackground = true;
            phone.Start();
            reader.Start();
            phone.Settle(TimeSpan.FromSeconds(30));
            string shown = Show(phone, null);
            while (true)
            {
                string line = null;
                // The page is printed only after input or once the phone is idle, not as each
                // change happens as on a phone's display.
                if (!phone.RunUntil(() => lines.TryTake(out line) || lines.IsCompleted, TimeSpan.FromMilliseconds(500)))
                {
                    // No input yet: show the page again when it has changed by itself.
                    if (phone.IsIdle)
                    {
                        shown = Show(phone, shown);
                    }
                    continue;
                }
                if (line == null || line.Trim() == "quit")
                {
                    break;
                }
                if (Console.IsInputRedirected)
                {
                    Console.WriteLine("> " + line);
                }
                phone.Input(line);
                phone.Settle(TimeSpan.FromSeconds(30));
                shown = Show(phone, null);
            }
            phone.Dispose();
        }

        private static string Show(TextPhone phone, string shown)
        {
            var screen = phone.Render();
            if (screen != shown)
            {
                Console.WriteLine();
                Console.Write(screen);
            }
            return screen;
        }
    }
}
