/*
 * Builds the page from its XAML, then passes the page to its bound view model.
 */
using BLEProvision.ViewModels;
using MvvmHelpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BLEProvision.Views
{
    public partial class ManageStorage : ContentPage
    {
        public ManageStorage()
        {
            // Must run first: BindingContext must hold a BaseViewModel by now, or the next line
            // throws.
            InitializeComponent();
            ((BaseViewModel)BindingContext).Initialize(this);
        }
    }
}
