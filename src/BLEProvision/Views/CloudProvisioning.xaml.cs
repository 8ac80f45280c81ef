/*
 * Builds the page from compiled XAML, then hands the page to the view model in its BindingContext
 * through Initialize.
 */
using MvvmHelpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BLEProvision.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CloudProvisioning : ContentPage
    {
        public CloudProvisioning()
        {
            InitializeComponent();

            ((BaseViewModel)BindingContext).Initialize(this);
        }
    }
}
