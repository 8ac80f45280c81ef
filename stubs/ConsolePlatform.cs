// Stand-in for the phone's screen under the Xamarin.Forms stand-in: a console renderer. One UI thread with a
// SynchronizationContext runs the app; each input line is one command, and after it, once the UI thread has
// been idle 0.5 s (5 s at most), the visible page is printed. Commands: tap TEXT, type N TEXT, toggle N,
// pick N INDEX, select N, back, menu, wait S, quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Xamarin.Forms
{
    public static class ConsolePlatform
    {
        public static void Run(Func<Application> createApp, TextReader input, TextWriter output)
        {
            MessagingCenter.Reset();
            Page.OpenAlerts.Clear();
            var ui = new UiThread(output);
            Device.MainThread = ui;
            try
            {
                ui.Send(_ => createApp().MainPage.SendAppearing(), null);
                for (var line = ""; line != null && line.Trim() != "quit"; line = input.ReadLine())
                {
                    var words = line.Trim().Split(new[] { ' ' }, 2);
                    double seconds;
                    if (words[0] == "wait" && double.TryParse(words.Length > 1 ? words[1] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    {
                        Thread.Sleep((int)(seconds * 1000));
                    }
                    else if (line.Trim() != "")
                    {
                        ui.Send(_ => output.Write(Execute(words[0], words.Length > 1 ? words[1] : "")), null);
                    }
                    ui.WaitIdle();
                    ui.Send(_ => output.Write(Render()), null);
                }
            }
            finally
            {
                Device.MainThread = null;
                ui.Stop();
            }
        }

        private static Page Visible(Page page)
        {
            var master = page as MasterDetailPage;
            var navigation = page as NavigationPage;
            return master != null ? Visible(master.IsPresented ? master.Master : master.Detail)
                : navigation != null ? Visible(navigation.CurrentPage) : page;
        }

        private static IEnumerable<View> Walk(View view)
        {
            if (view == null || !view.IsVisible)
            {
                yield break;
            }
            yield return view;
            foreach (var child in (view as Layout)?.Children ?? new List<View>())
            {
                foreach (var descendant in Walk(child))
                {
                    yield return descendant;
                }
            }
        }

        private static List<View> Views()
        {
            return Walk((Visible(Application.Current.MainPage) as ContentPage)?.Content).ToList();
        }

        private static T Find<T>(string number) where T : View
        {
            int n;
            var views = Views().OfType<T>().ToList();
            return int.TryParse(number, out n) && n >= 1 && n <= views.Count ? views[n - 1] : null;
        }

        private static IEnumerable<object> Items(ListView list)
        {
            return list.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>();
        }

        private static string Execute(string verb, string argument)
        {
            var page = Visible(Application.Current.MainPage);
            var master = Application.Current.MainPage as MasterDetailPage;
            var parts = argument.Split(new[] { ' ' }, 2);
            var text = parts.Length > 1 ? parts[1] : "";
            int index;
            switch (verb)
            {
                case "tap":
                    var alert = Page.OpenAlerts.FirstOrDefault();
                    if (alert != null)
                    {
                        if (!alert.Buttons.Contains(argument))
                        {
                            return "No button \"" + argument + "\" on the alert.\n";
                        }
                        Page.OpenAlerts.Remove(alert);
                        alert.Answer.SetResult(argument == alert.Buttons[0] && alert.Buttons.Length > 1);
                        return "";
                    }
                    var button = Views().OfType<Button>().FirstOrDefault(b => b.Text == argument && b.IsEnabled);
                    var command = button?.Command ?? page.ToolbarItems.FirstOrDefault(t => t.Name == argument)?.Command;
                    if (command == null)
                    {
                        return "No button \"" + argument + "\" here.\n";
                    }
                    command.Execute(null);
                    return "";
                case "type":
                    var entry = Find<Entry>(parts[0]);
                    if (entry == null || !entry.IsEnabled)
                    {
                        return "No entry " + parts[0] + " to type into.\n";
                    }
                    entry.Text = text;
                    return "";
                case "toggle":
                    var toggle = Find<Switch>(argument);
                    if (toggle == null)
                    {
                        return "No switch " + argument + ".\n";
                    }
                    toggle.IsToggled = !toggle.IsToggled;
                    return "";
                case "pick":
                    var picker = Find<Picker>(parts[0]);
                    if (picker == null || !int.TryParse(text, out index) || index < 0 || index >= picker.Items.Count)
                    {
                        return "No picker " + parts[0] + " with item " + text + ".\n";
                    }
                    picker.SelectedIndex = index;
                    return "";
                case "select":
                    var list = Views().OfType<ListView>().FirstOrDefault();
                    var items = list == null ? new List<object>() : Items(list).ToList();
                    if (!int.TryParse(argument, out index) || index < 1 || index > items.Count)
                    {
                        return "No list item " + argument + ".\n";
                    }
                    list.SelectedItem = items[index - 1];
                    return "";
                case "back":
                    if (master != null && master.IsPresented)
                    {
                        master.IsPresented = false;
                    }
                    else
                    {
                        ((master?.Detail ?? Application.Current.MainPage) as NavigationPage)?.PopAsync();
                    }
                    return "";
                case "menu":
                    if (master == null)
                    {
                        return "No menu here.\n";
                    }
                    master.IsPresented = true;
                    return "";
                default:
                    return "Unknown command \"" + verb + "\". Commands: tap TEXT, type N TEXT, toggle N, pick N INDEX, select N, back, menu, wait S, quit.\n";
            }
        }

        private static string Render()
        {
            var page = Visible(Application.Current.MainPage);
            var screen = new StringBuilder("\n==================== " + (page.HasNavigationBar ? page.Title : "") + "\n");
            if (page.HasNavigationBar && page.ToolbarItems.Count > 0)
            {
                screen.AppendLine("toolbar: " + string.Join(" ", page.ToolbarItems.Select(t => "[" + t.Name + "]")));
            }
            var counts = new Dictionary<Type, int>();
            foreach (var view in Views())
            {
                int n;
                counts.TryGetValue(view.GetType(), out n);
                counts[view.GetType()] = ++n;
                var label = view as Label;
                var entry = view as Entry;
                var toggle = view as Switch;
                var picker = view as Picker;
                var button = view as Button;
                var list = view as ListView;
                if (label != null && !string.IsNullOrEmpty(label.Text))
                {
                    screen.AppendLine(label.Text);
                }
                else if ((view as ActivityIndicator)?.IsRunning == true)
                {
                    screen.AppendLine("(busy)");
                }
                else if (entry != null)
                {
                    var value = entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text;
                    screen.AppendLine("entry " + n + ": " + value + (entry.IsEnabled ? "" : " (read-only)"));
                }
                else if (toggle != null)
                {
                    screen.AppendLine("switch " + n + ": " + (toggle.IsToggled ? "on" : "off"));
                }
                else if (picker != null)
                {
                    screen.AppendLine("picker " + n + " " + picker.Title + ": " + (picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "-")
                        + "  (" + string.Join(", ", picker.Items.Select((item, i) => i + " " + item)) + ")");
                }
                else if (button != null)
                {
                    screen.AppendLine("[" + button.Text + "]");
                }
                else if (list != null)
                {
                    var items = Items(list).ToList();
                    screen.AppendLine(items.Count == 0 ? "(empty list)" : "");
                    for (int i = 0; i < items.Count; i++)
                    {
                        var cell = (ViewCell)list.ItemTemplate.CreateContent();
                        cell.BindingContext = items[i];
                        cell.View.Parent = cell;
                        screen.AppendLine("  " + (i + 1) + ". " + string.Join(" ", Walk(cell.View).OfType<Label>().Select(l => l.Text)));
                    }
                }
            }
            foreach (var alert in Page.OpenAlerts.Take(1))
            {
                screen.AppendLine("ALERT " + alert.Title + ": " + alert.Message + "  " + string.Join(" ", alert.Buttons.Select(b => "[" + b + "]")));
            }
            return screen.ToString();
        }

        private class UiThread : SynchronizationContext
        {
            private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
            private readonly Stopwatch _idle = Stopwatch.StartNew();
            private readonly TextWriter _output;
            private readonly Thread _thread;
            private int _pending;

            public UiThread(TextWriter output)
            {
                _output = output;
                _thread = new Thread(Loop) { IsBackground = true };
                _thread.Start();
            }

            /// <summary>
            /// The base SynchronizationContext hands a posted callback to the thread pool. This one
            /// queues it for its single UI thread instead. The pending count is raised before the
            /// add so that WaitIdle already sees the work. It is lowered again when Stop has closed
            /// the queue, and then the callback is dropped.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                Interlocked.Increment(ref _pending);
                try
                {
                    _queue.Add(() => callback(state));
                }
                catch (InvalidOperationException)
                {
                    Interlocked.Decrement(ref _pending);
                }
            }

            /// <summary>
            /// The base Send runs the callback at once on the calling thread. This one queues it
            /// for the UI thread and blocks the caller until it has run. Any exception the callback
            /// raised is then thrown again on the caller.
            /// </summary>
            public override void Send(SendOrPostCallback callback, object state)
            {
                Exception error = null;
                using (var done = new ManualResetEventSlim())
                {
                    Post(_ =>
                    {
                        try
                        {
                            callback(state);
                        }
                        catch (Exception e)
                        {
                            error = e;
                        }
                        done.Set();
                    }, null);
                    done.Wait();
                }
                if (error != null)
                {
                    throw error;
                }
            }

            public void WaitIdle()
            {
                var limit = Stopwatch.StartNew();
                while (limit.ElapsedMilliseconds < 5000 && (_pending > 0 || _idle.ElapsedMilliseconds < 500))
                {
                    Thread.Sleep(20);
                }
            }

            public void Stop()
            {
                _queue.CompleteAdding();
            }

            private void Loop()
            {
                SetSynchronizationContext(this);
                foreach (var action in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        _output.WriteLine("!! " + e);
                    }
                    _idle.Restart();
                    Interlocked.Decrement(ref _pending);
                }
            }
        }
    }
}
