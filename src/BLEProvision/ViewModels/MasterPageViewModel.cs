/*
 * Holds the menu title and the selected DeviceNavigationPageMenuItem; SetProperty stores a new
 * selection and raises the change notification.
 */
using System.Collections.ObjectModel;
using MvvmHelpers;

namespace BLEProvision.ViewModels
{
    class MasterPageViewModel : BaseViewModel
    {
        public ObservableCollection<DeviceNavigationPageMenuItem> MenuItems { get; }

        private DeviceNavigationPageMenuItem selectedMenuItem;

        public MasterPageViewModel()
        {
            Title = "Master View";
        }

        public DeviceNavigationPageMenuItem SelectedMenuItem
        {
            get { return selectedMenuItem; }
            set { SetProperty(ref selectedMenuItem, value); }
        }
    }
}
