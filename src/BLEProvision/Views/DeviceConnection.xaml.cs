/*
 * Builds the device connection page from its XAML, then passes the page to the view model in its
 * binding context.
 */
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BLEProvision.ViewModels;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace BLEProvision.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceConnection : ContentPage
    {
        /// <summary>
        /// Intitalize Page with Device Connection action
        /// </summary>
        public DeviceConnection()
        {
            // This must run first, because the next line reads BindingContext; a null there throws
            // on the call, and a type other than BaseViewModel fails the cast.
            InitializeComponent();
            ((MvvmHelpers.BaseViewModel)BindingContext).Initialize(this);
        }
    }
}
