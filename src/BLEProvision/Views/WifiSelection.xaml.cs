/*
 * Builds the page from its XAML, then passes the page to the view model held in its binding
 * context.
 */
using BLEProvision.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BLEProvision.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WifiSelection : ContentPage
    {
        public WifiSelection()
        {
            // Runs before the cast below, which throws if BindingContext is null or not a
            // BaseViewModel.
            InitializeComponent();

            ((MvvmHelpers.BaseViewModel)this.BindingContext).Initialize(this);
        }
    }
}
