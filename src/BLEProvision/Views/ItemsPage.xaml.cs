/*
 * Page that passes itself to its view model after loading, and hides its navigation bar whenever
 * shown.
 */
using BLEProvision.ViewModels;
using Xamarin.Forms;

namespace BLEProvision.Views
{
    public partial class ItemsPage : ContentPage
    {
        public ItemsPage()
        {
            InitializeComponent();

            (BindingContext as ItemsPageViewModel).Initialize(this);
        }

		protected override void OnAppearing()
		{
			NavigationPage.SetHasNavigationBar(this, false);

			base.OnAppearing();
		}
    }
}
