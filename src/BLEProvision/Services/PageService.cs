/*
 * Static helper for alerts and navigation. Each public method stores its arguments in static
 * fields and then executes a Command whose lambda reads those fields. InitPageService must run
 * before any other call, because the command fields stay null until it does. Every action is
 * posted to the main thread and works on the Detail navigation stack of
 * Application.Current.MainPage, which must be a MasterDetailPage or the cast throws.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace BLEProvision.Services
{
    public static class PageService
    {
        private static ICommand _alertCommand;
        private static ICommand _pushPageCommand;
        private static ICommand _popPageCommand;
        private static ICommand _popToRootCommand;

        /// <summary>
        /// These slots are shared by all callers and are read when the command executes, so each
        /// call overwrites what the previous call stored.
        /// </summary>
        private static string _title;
        private static string _message;
        private static string _cancellationDialog;
        private static bool _popPage;
        private static bool _popToRoot;
        private static ContentPage _page;

        public static void InitPageService()
        {
            // The lambdas capture the fields rather than their values, so Execute always sees what
            // DisplayAlert or PushPage stored just before it.
            _alertCommand = new Command(() => AlertCommandExe(_title, _message, _cancellationDialog, _popPage, _popToRoot));
            _pushPageCommand = new Command(() => PushPageCommandExe(_page));
            _popPageCommand = new Command(PopPageCommandExe);
            _popToRootCommand = new Command(PopToRootCommandExe);
        }

        public static void DisplayAlert(string title, string message, string cancellationDialog, bool popPage, bool popToRoot)
        {
            _title = title;
            _message = message;
            _cancellationDialog = cancellationDialog;
            _popPage = popPage;
            _popToRoot = popToRoot;
            // The command parameter is ignored; the arguments travel through the static fields set
            // above.
            _alertCommand.Execute(null);
        }

        public static void PushPage(ContentPage page)
        {
            _page = page;
            _pushPageCommand.Execute(null);
        }
        public static void PopPage()
        {
            _popPageCommand.Execute(null);
        }

        public static void PopToRoot()
        {
            _popToRootCommand.Execute(null);
        }

        private static void AlertCommandExe(string title, string message, string cancellationDialog, bool popPage, bool popToRoot)
        {
            Device.BeginInvokeOnMainThread( async () =>
            {
                // The alert is awaited before any pop, so navigation changes only after the user
                // dismisses it.
                await Application.Current.MainPage.DisplayAlert(title, message, cancellationDialog);
                
                // When both flags are true, popPage wins and popToRoot is ignored; when both are
                // false, the alert is shown and nothing is popped.
                if (popPage)
                {
                    await ((MasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopAsync();
                }
                else if (popToRoot)
                {
                    await ((MasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopToRootAsync();
                }
            });
        }

        private static void PushPageCommandExe(ContentPage page)
        {
            Device.BeginInvokeOnMainThread( async () =>
            {
                await ((MasterDetailPage)Application.Current.MainPage).Detail.Navigation.PushAsync(page);
            });
        }

        private static void PopPageCommandExe()
        {
            Device.BeginInvokeOnMainThread( async () =>
            {
                await ((MasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopAsync();
            });
        }

        private static void PopToRootCommandExe()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await ((MasterDetailPage)Application.Current.MainPage).Detail.Navigation.PopToRootAsync();
            });
        }
    }
}
