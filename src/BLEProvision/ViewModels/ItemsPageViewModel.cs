/*
 * View model for the device list page. On appearing it clears the list, turns off TX
 * notifications, subscribes to discovery and scan-expiry messages, drops any existing BLE
 * connection, and then runs ScanCommand. ScanCommand goes through a permission check (Android
 * only) and a Bluetooth state check before it starts scanning. Discovered devices are added on the
 * main thread. Selecting one stores it in DeviceService, stops the scan and pushes the connection
 * page.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmHelpers;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using BLEProvision.Models;
using BLEProvision.Services;
using BLEProvision.Views;

namespace BLEProvision.ViewModels
{
    public class ItemsPageViewModel : BaseViewModel
    {
        public ICommand ScanCommand { get; }

        public ObservableRangeCollection<LoraDevice> LoraDevices { get; set; }

        private string _buttonText;
        public string ButtonText
        {
            get => _buttonText;

            set
            {
                if (_buttonText != value)
                {
                    _buttonText = value;
                    OnPropertyChanged();
                }
            }
        }

        public ItemsPageViewModel()
        {
            // ScanCommand runs the permission and Bluetooth checks first, not the scan directly;
            // ScanCommandExe is reached only when those checks pass.
            ScanCommand = new Command(RequestBluetoothPermission);

            LoraDevices = new ObservableRangeCollection<LoraDevice>();
        }

        private void HandleDeviceDiscovered(LoraDevice loraDevice)
        {
            // The add is posted to the main thread because the collection drives the bound list.
            Device.BeginInvokeOnMainThread(() =>
            {
                LoraDevices.Add(loraDevice);
            });
        }

        private void HandleBLEScanExpired(BleScanArgs args)
        {
            // Restores the button label once the scan period ends; the list keeps whatever devices
            // were found.
            ButtonText = "Find Nearby Gateways";
        }

        protected override async void CurrentPageOnAppearing(object sender, EventArgs eventArgs)
        {
            ButtonText = "Find Nearby Gateways";
            LoraDevices.Clear();

            // Notifications are turned off and any connection is dropped, so returning to this
            // page always starts a fresh scan with no device attached.
            await BLEService.DisableCharacteristicNotifications(BLEProfile.TX);
            MessagingCenter.Subscribe<LoraDevice>(this, "Ble Device Discovered", HandleDeviceDiscovered);
            MessagingCenter.Subscribe<BleScanArgs>(this, "Scan Elapsed", HandleBLEScanExpired);

            if (BLEService.IsConnected)
            {
                BLEService.Disconnect();
            }

            // The subscriptions above are registered before scanning starts, so early discovery
            // messages are not lost.
            ScanCommand.Execute(null);
        }

        protected override void CurrentPageOnDisappearing(object sender, EventArgs eventArgs)
        {
            OnPropertyChanged("LoraDevices");

            MessagingCenter.Unsubscribe<LoraDevice>(this, "Ble Device Discovered");
            MessagingCenter.Unsubscribe<BleScanArgs>(this, "Scan Elapsed");

            // Announces "Ble Device OTA Stopped" to other subscribers whenever this page is left.
            MessagingCenter.Send(EventArgs.Empty, "Ble Device OTA Stopped");

            IsBusy = false;
        }

        public LoraDevice SelectedDevice
        {
            get => selectedDevice;
            set
            {
                // Clearing the selection only sets DeviceService.Device to null; navigation
                // happens only for a non-null device.
                SetProperty(ref selectedDevice, value);
                DeviceService.Device = selectedDevice;

                if (selectedDevice != null)
                {
                    SelectedDeviceActions();
                }
            }
        }

        LoraDevice selectedDevice;


        private void ScanCommandExe()
        {
            ButtonText = "Scanning for Gateways...";
            LoraDevices.Clear();
            BLEService.StartScan();
        }

        private void SelectedDeviceActions()
        {
            // The scan is stopped before the connection page is pushed.
            BLEService.StopScan();
            PageService.PushPage(new DeviceConnection());
        }

        async void RequestBluetoothPermission()
        {
            await Task.Delay(200);

            // On iOS the location permission step is skipped and only the Bluetooth state is
            // checked.
            if (Device.RuntimePlatform == Device.iOS)
            {
                CheckBluetoothState();
            }
            else
            {
                try
                {
                    var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                    if (status != PermissionStatus.Granted)
                    {
                        var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });
                        // If the request result lacks the Location key, the status from the
                        // earlier check is kept.
                        if (results.ContainsKey(Permission.Location))
                        {
                            status = results[Permission.Location];
                        }
                    }

                    // An Unknown status neither scans nor alerts; Denied and the other states show
                    // the explanation alert.
                    if (status == PermissionStatus.Granted)
                    {
                        CheckBluetoothState();
                    }
                    else if (status != PermissionStatus.Unknown)
                    {
                        await Application.Current.MainPage.DisplayAlert("Access Disabled", "Bluetooth Location permissions must be enabled to communicate with device.", "OK");
                    }
                }
                catch (Exception ex)
                {
                    await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "Dismiss");
                }
            }
        }

        async void CheckBluetoothState()
        {
            await Task.Delay(500);

            //check if BT is enabled
            if (BLEService.getBluetoothState())
            {
                ScanCommandExe();
            }
            else
            {
                // DisplayAlert with two buttons returns true for "OK", so "Not Now" returns
                // without opening settings.
                var settingsAnswer = await Application.Current.MainPage.DisplayAlert("Bluetooth Unavailable", "Please turn bluetooth on using your phone settings and return.", "OK", "Not Now");
                if (!settingsAnswer)
                {
                    return;
                }

                try
                {
                    // Any exception from the platform settings service is ignored, and the user
                    // stays on this page.
                    DependencyService.Get<IDeviceSettings>().OpenSettings();
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
