// Stand-in for Xamarin.Forms, which no registry serves here: the pages, views, navigation, messaging and
// services that BLEProvision's code and XAML use, with plain behaviour. Values bound with {Binding Path}
// are read from the binding context when asked for, and written back when the screen sets them.
// ConsolePlatform.cs is the phone's screen; Xaml.cs loads the pages' XAML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;

namespace Xamarin.Forms
{
    /// <summary>
    /// Keeps each property in a plain dictionary keyed by name or, once SetBinding names a path,
    /// reads that path from the binding context by reflection on every get and writes it back on
    /// set. Unlike Xamarin.Forms, nothing listens for PropertyChanged, so a view shows a new source
    /// value only when it is read again. A missing path or a null context gives the default, and a
    /// set on a path that cannot be written is dropped.
    /// </summary>
    public class BindableObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _bindings = new Dictionary<string, string>();
        private object _bindingContext;

        public BindableObject Parent { get; internal set; }

        public object BindingContext
        {
            get { return _bindingContext ?? Parent?.BindingContext; }
            set { _bindingContext = value; }
        }

        public void SetBinding(string property, string path)
        {
            _bindings[property] = path;
        }

        protected object GetValue(string property, object defaultValue = null)
        {
            string path;
            object value;
            if (_bindings.TryGetValue(property, out path))
            {
                var source = BindingContext;
                return source?.GetType().GetProperty(path)?.GetValue(source) ?? defaultValue;
            }
            return _values.TryGetValue(property, out value) ? value : defaultValue;
        }

        protected void SetValue(string property, object value)
        {
            string path;
            if (_bindings.TryGetValue(property, out path))
            {
                var source = BindingContext;
                var info = source?.GetType().GetProperty(path);
                if (info != null && info.CanWrite)
                {
                    info.SetValue(source, value);
                }
                return;
            }
            _values[property] = value;
        }
    }

    public class View : BindableObject
    {
        public bool IsVisible { get { return (bool)GetValue(nameof(IsVisible), true); } set { SetValue(nameof(IsVisible), value); } }
        public bool IsEnabled { get { return (bool)GetValue(nameof(IsEnabled), true); } set { SetValue(nameof(IsEnabled), value); } }
    }

    public class Layout : View
    {
        public IList<View> Children { get; } = new List<View>();
    }

    public class StackLayout : Layout { }

    public class Grid : Layout { }

    public class Image : View { }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get { return (bool)GetValue(nameof(IsRunning), false); } set { SetValue(nameof(IsRunning), value); } }
    }

    public class Label : View
    {
        public string Text { get { return GetValue(nameof(Text))?.ToString(); } set { SetValue(nameof(Text), value); } }
    }

    public class Entry : View
    {
        public string Text { get { return GetValue(nameof(Text))?.ToString(); } set { SetValue(nameof(Text), value); } }
        public bool IsPassword { get { return (bool)GetValue(nameof(IsPassword), false); } set { SetValue(nameof(IsPassword), value); } }
    }

    public class Switch : View
    {
        public bool IsToggled { get { return (bool)GetValue(nameof(IsToggled), false); } set { SetValue(nameof(IsToggled), value); } }
    }

    public class Picker : View
    {
        public string Title { get; set; }
        public IList<string> Items { get; } = new List<string>();
        public int SelectedIndex { get { return (int)GetValue(nameof(SelectedIndex), -1); } set { SetValue(nameof(SelectedIndex), value); } }
    }

    public class Button : View
    {
        public string Text { get { return GetValue(nameof(Text))?.ToString(); } set { SetValue(nameof(Text), value); } }
        public ICommand Command { get { return (ICommand)GetValue(nameof(Command)); } set { SetValue(nameof(Command), value); } }
    }

    public class ToolbarItem : BindableObject
    {
        public string Name { get; set; }
        public ICommand Command { get { return (ICommand)GetValue(nameof(Command)); } set { SetValue(nameof(Command), value); } }
    }

    public class ViewCell : BindableObject
    {
        public View View { get; set; }
    }

    public class DataTemplate
    {
        private readonly Func<object> _create;

        public DataTemplate(Func<object> create)
        {
            _create = create;
        }

        public object CreateContent()
        {
            return _create();
        }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; }
    }

    public class ListView : View
    {
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        public DataTemplate ItemTemplate { get; set; }
        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(nameof(ItemsSource)); } set { SetValue(nameof(ItemsSource), value); } }

        public object SelectedItem
        {
            get { return GetValue(nameof(SelectedItem)); }
            set
            {
                if (Equals(SelectedItem, value))
                {
                    return;
                }
                SetValue(nameof(SelectedItem), value);
                ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value));
            }
        }
    }

    public interface INavigation
    {
        Task PushAsync(Page page);
        Task<Page> PopAsync();
        Task PopToRootAsync();
    }

    public class Page : BindableObject
    {
        internal class Alert
        {
            public string Title;
            public string Message;
            public string[] Buttons;
            public TaskCompletionSource<bool> Answer = new TaskCompletionSource<bool>();
        }

        internal static readonly List<Alert> OpenAlerts = new List<Alert>();

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        internal bool HasNavigationBar = true;

        public string Title { get { return GetValue(nameof(Title))?.ToString(); } set { SetValue(nameof(Title), value); } }
        public IList<ToolbarItem> ToolbarItems { get; } = new List<ToolbarItem>();
        /// <summary>
        /// Gives null for a page whose parent chain reaches no NavigationPage, whereas
        /// Xamarin.Forms always returns a navigation object here.
        /// </summary>
        public virtual INavigation Navigation => (Parent as Page)?.Navigation;

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }

        internal virtual void SendAppearing()
        {
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        internal virtual void SendDisappearing()
        {
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return DisplayAlert(title, message, null, cancel);
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var alert = new Alert { Title = title, Message = message, Buttons = accept == null ? new[] { cancel } : new[] { accept, cancel } };
            OpenAlerts.Add(alert);
            return alert.Answer.Task;
        }
    }

    public class ContentPage : Page
    {
        public View Content { get; set; }
    }

    public class MasterDetailPage : Page
    {
        public Page Master { get; set; }
        public Page Detail { get; set; }
        public bool IsPresented { get; set; }

        internal override void SendAppearing()
        {
            Detail?.SendAppearing();
        }
    }

    public class NavigationPage : Page, INavigation
    {
        private readonly List<Page> _stack = new List<Page>();

        public NavigationPage(Page root)
        {
            _stack.Add(root);
            root.Parent = this;
        }

        public Page CurrentPage => _stack[_stack.Count - 1];
        public override INavigation Navigation => this;

        public static void SetHasNavigationBar(BindableObject page, bool value)
        {
            ((Page)page).HasNavigationBar = value;
        }

        internal override void SendAppearing()
        {
            CurrentPage.SendAppearing();
        }

        public Task PushAsync(Page page)
        {
            CurrentPage.SendDisappearing();
            _stack.Add(page);
            page.Parent = this;
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            var page = _stack.Count > 1 ? CurrentPage : null;
            if (page != null)
            {
                PopTo(_stack.Count - 1);
            }
            return Task.FromResult(page);
        }

        public Task PopToRootAsync()
        {
            PopTo(1);
            return Task.CompletedTask;
        }

        private void PopTo(int count)
        {
            if (_stack.Count <= count)
            {
                return;
            }
            CurrentPage.SendDisappearing();
            _stack.RemoveRange(count, _stack.Count - count);
            CurrentPage.SendAppearing();
        }
    }

    public class Application
    {
        public static string PropertiesFile = Path.Combine(AppContext.BaseDirectory, "properties.json");

        public Application()
        {
            Current = this;
            // Properties are read from properties.json beside the app when it is constructed and
            // are written only by SavePropertiesAsync, where Xamarin.Forms keeps them in the
            // platform's app storage.
            Properties = File.Exists(PropertiesFile)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(PropertiesFile))
                : new Dictionary<string, object>();
        }

        public static Application Current { get; set; }
        public Page MainPage { get; set; }
        public IDictionary<string, object> Properties { get; }

        public Task SavePropertiesAsync()
        {
            File.WriteAllText(PropertiesFile, JsonConvert.SerializeObject(Properties));
            return Task.CompletedTask;
        }
    }

    public class Command : ICommand
    {
        private readonly Action _execute;

        public Command(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    public static class MessagingCenter
    {
        private class Subscription
        {
            public object Subscriber;
            public Type Sender;
            public string Message;
            public Action<object> Callback;
        }

        private static readonly List<Subscription> _subscriptions = new List<Subscription>();

        /// <summary>
        /// This stub ignores the source argument, so every sender of type TSender reaches the
        /// callback, unlike Xamarin.Forms, which then delivers only messages from that source.
        /// </summary>
        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            lock (_subscriptions)
            {
                _subscriptions.Add(new Subscription { Subscriber = subscriber, Sender = typeof(TSender), Message = message, Callback = s => callback((TSender)s) });
            }
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Sender == typeof(TSender) && s.Message == message);
            }
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            Subscription[] matching;
            lock (_subscriptions)
            {
                matching = _subscriptions.Where(s => s.Sender == typeof(TSender) && s.Message == message).ToArray();
            }
            foreach (var subscription in matching)
            {
                if (_subscriptions.Contains(subscription))
                {
                    subscription.Callback(sender);
                }
            }
        }

        internal static void Reset()
        {
            lock (_subscriptions)
            {
                _subscriptions.Clear();
            }
        }
    }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";

        internal static SynchronizationContext MainThread;

        public static string RuntimePlatform { get; set; }

        public static void BeginInvokeOnMainThread(Action action)
        {
            // With no MainThread context set, the action runs at once on the calling thread before
            // this method returns, unlike Xamarin.Forms, which queues it for the UI thread.
            if (MainThread == null)
            {
                action();
            }
            else
            {
                MainThread.Post(_ => action(), null);
            }
        }
    }

    public static class DependencyService
    {
        private static readonly Dictionary<Type, Type> _types = new Dictionary<Type, Type>();
        private static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            _types[typeof(T)] = typeof(TImpl);
            _instances.Remove(typeof(T));
        }

        public static T Get<T>() where T : class
        {
            object instance;
            Type type;
            if (!_instances.TryGetValue(typeof(T), out instance) && _types.TryGetValue(typeof(T), out type))
            {
                instance = _instances[typeof(T)] = Activator.CreateInstance(type);
            }
            return (T)instance;
        }
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
        }
    }
}
