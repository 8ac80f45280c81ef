/*
 * Builds the page's XAML-defined layout, then passes the page to the view model held as its
 * binding context.
 */
using BLEProvision.ViewModels;
using MvvmHelpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BLEProvision.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WifiConnection : ContentPage
    {
        public WifiConnection()
        {
            // The next line fails unless BindingContext holds a BaseViewModel once this returns.
            InitializeComponent();

            ((BaseViewModel)BindingContext).Initialize(this);
        }
    }
}
