/*
 * Starts the BLE and page services, loads the XAML-defined resources, then shows the master-detail
 * navigation page as the app's first screen.
 */
using BLEProvision.Services;
using BLEProvision.Views;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BLEProvision
{
    public partial class App : Application
    {
        public static String APP_VERSION;

        public App()
        {
            BLEService.BLEServiceInit();
            PageService.InitPageService();

            InitializeComponent();

            Current.MainPage = new DeviceNavigationPageMasterDetail();
        }
    }
}
