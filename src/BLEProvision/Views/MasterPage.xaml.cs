/*
 * Reacts to a choice in the side menu of a master-detail app. If the chosen item's target matches
 * the title of the page shown in the detail navigation stack, it pops that page through
 * PageService, then closes the menu and clears the selection after a short pause.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BLEProvision.Services;
using BLEProvision.Views;
using BLEProvision.ViewModels;

namespace BLEProvision.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : ContentPage
    {
        public MasterPage()
        {
            InitializeComponent();
        }
		/// <summary>
		/// Compared with the current detail page's Title, so these must match the titles those
		/// pages set exactly.
		/// </summary>
		private static readonly string CALC_PAGE = "CalculatorPage";
		private static readonly string ABOUT_PAGE = "About Page";

		private async void ListViewMenuItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			var item = (DeviceNavigationPageMenuItem)e.SelectedItem;
			// Clearing SelectedItem below raises this handler again with a null item, which this
			// check ignores.
			if (item != null)
			{

                var masterPage = (MasterDetailPage)Application.Current.MainPage;
                // A null title becomes empty so the Equals calls cannot throw.
                var pageTitle = ((NavigationPage)masterPage.Detail).CurrentPage.Title ?? "";

                // Any id other than 0 or 1 only closes the menu.
                switch (item.Id)
                {
                    case 0:
                        if (pageTitle.Equals(CALC_PAGE))
                        {
                            PageService.PopPage();
                        }
                        break;
                    case 1:
                        if (pageTitle.Equals(ABOUT_PAGE))
                        {
                            PageService.PopPage();
                        }
                        break;
                }
                masterPage.IsPresented = false;
                await Task.Delay(100);

				// Clearing the selection lets the same item be picked again.
				ListViewMenuItems.SelectedItem = null;
            }
        }
    }
}
