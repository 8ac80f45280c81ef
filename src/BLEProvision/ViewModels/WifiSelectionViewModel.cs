/*
 * View model for choosing a Wi-Fi network through the connected device. On the first appearance it
 * sends getDeviceId over RX. A getDeviceId reply containing data sets DeviceVersion and triggers a
 * getAccessPoints request. TX notification chunks are buffered and parsed once the bracket counts
 * show a complete message. Access point entries are merged into WifiNetworks without duplicate
 * SSIDs, then sorted by name on iOS and by strength elsewhere. Selecting a non-WEP network stores
 * it in DeviceService and opens the connection page.
 */
using System;
using System.Linq;
using System.Windows.Input;
using MvvmHelpers;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using BLEProvision.Models;
using BLEProvision.Helpers;
using BLEProvision.Services;
using BLEProvision.Views;

namespace BLEProvision.ViewModels
{
    public class WifiSelectionViewModel : BaseViewModel
    {
        public ICommand Toggled { get; set; }

        ObservableRangeCollection<WifiNetwork> _wifiNetworks;
        public ObservableRangeCollection<WifiNetwork> WifiNetworks
        {
            get => _wifiNetworks;

            set
            {
                _wifiNetworks = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Limits the automatic getDeviceId request to the first appearance. After that, a
        /// reconnect with an empty list is what restarts the sequence.
        /// </summary>
        bool _shouldLoad = true;

        public ICommand ButtonClickCommand { get; }

        public WifiSelectionViewModel()
        {
            ButtonClickCommand = new Command(ButtonClickCommandExe);
            WifiNetworks = new ObservableRangeCollection<WifiNetwork>();

            _shouldLoad = true;
        }

        protected override void CurrentPageOnAppearing(object sender, EventArgs eventArgs)
        {
            // IsOn is reset to true on every appearance, so the cloud button stays blocked until
            // something sets it to false.
            IsOn = true;

            _dataString = "";
            //BLE Connected or Disconnected subscription
            MessagingCenter.Subscribe<DeviceEventArgs>(this, "Ble Device Connected", HandleDeviceConnected);
            MessagingCenter.Subscribe<DeviceErrorEventArgs>(this, "Ble Device Disconnected", HandleDeviceDisconnected);
            MessagingCenter.Subscribe<BleScanArgs>(this, "Connection Timed Out", HandlerConnectionTimedOut);

            //BLE Characteristics Changed subscription
            MessagingCenter.Subscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged", HandlerCharacteristicChanged);

            if (_shouldLoad)
            {
                getDeviceId();
                _shouldLoad = false;
            }
        }

        protected override void CurrentPageOnDisappearing(object sender, EventArgs eventArgs)
        {
            MessagingCenter.Unsubscribe<DeviceEventArgs>(this, "Ble Device Connected");
            MessagingCenter.Unsubscribe<DeviceErrorEventArgs>(this, "Ble Device Disconnected");
            MessagingCenter.Unsubscribe<BleScanArgs>(this, "Connection Timed Out");

            MessagingCenter.Unsubscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged");
        }

        private void HandlerConnectionTimedOut(BleScanArgs evnt)
        {
            ShowStatus = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.DisplayAlert("Error", "Connection attempt timed out.", "Dismiss");
            });
            PageService.PopToRoot();
        }

        private void HandleDeviceDisconnected(DeviceErrorEventArgs e)
        {
            // Only the status text changes here. Reloading happens in HandleDeviceConnected when
            // the connection comes back and the list is empty.
            Status = "Disconnected unexpectedly, retrying...";
        }

        private async void HandleDeviceConnected(DeviceEventArgs a)
        {
            await BLEService.DisableCharacteristicNotifications(BLEProfile.TX);
            await BLEService.EnableCharacteristicNotifications(BLEProfile.TX);

            // An empty list after a connection restarts the id-then-networks sequence.
            if (WifiNetworks.Count < 1)
            {
                getDeviceId();
            }
        }

        private void HandlerCharacteristicChanged(CharacteristicUpdatedEventArgs evnt)
        {
            _dataString += evnt.Characteristic.StringValue;

            // More closing than opening brackets means the buffer cannot become a valid message,
            // so it is discarded.
            if(Helpers.Messages.BracketsCountClose(_dataString) > Helpers.Messages.BracketsCountOpen(_dataString))
            {
                _dataString = "";
            }

            // For example, a first chunk holding only an opening brace fails this test and waits.
            // Once a later chunk closes it and the count is zero, the whole buffer is parsed.
            if ((_dataString.Length > 2) && (Helpers.Messages.BracketsCountTotal(_dataString) == 0))
            {
                MessageResponseBase baseResponse = new MessageResponseBase();
                try
                {
                    baseResponse = JsonConvert.DeserializeObject<MessageResponseBase>(_dataString);
                }
                catch
                {
                    _dataString = "";
                    ShowStatus = false;
                    return;
                }

                // The getDeviceId reply is what chains into GetNetworks; without data in it, the
                // network scan is never requested.
                if (baseResponse.type.Equals("getDeviceId"))
                {
                    if (_dataString.Contains("data"))
                    {
                        MessageReponseGetDeviceId deviceIdResponse;
                        try
                        {
                            deviceIdResponse = JsonConvert.DeserializeObject<MessageReponseGetDeviceId>(_dataString);
                        }
                        catch
                        {
                            _dataString = "";
                            ShowStatus = false;
                            return;
                        }
                        
                        DeviceVersion = deviceIdResponse.data.version;
                        GetNetworks();
                    }
                }
                else if (baseResponse.type.Equals("getAccessPoints"))
                {
                    // Status 0 hides the status indicator. Any data in the same reply is still
                    // merged below.
                    if(baseResponse.status == 0)
                    {
                        ShowStatus = false;
                    }

                    if (_dataString.Contains("data"))
                    {
                        MessageResponseGetAccessPoints accessPointsResponse;
                        try
                        {
                            accessPointsResponse = JsonConvert.DeserializeObject<MessageResponseGetAccessPoints>(_dataString);
                        }
                        catch (Exception ex)
                        {
                            _dataString = "";
                            ShowStatus = false;
                            return;
                        }
                        // Entries are added to the existing list, so several getAccessPoints
                        // replies accumulate. Only GetNetworks clears the list.
                        foreach (WifiNetwork network in accessPointsResponse.data)
                        {
                            // Every empty SSID becomes "Hidden Network", so the duplicate check
                            // below keeps just one hidden entry.
                            if(network.Ssid.Equals(""))
                            {
                                network.Ssid = "Hidden Network";
                            }

                            //Check for duplicates
                            int foundIndex = WifiNetworks.ToList().FindIndex(x => x.Ssid.Equals(network.Ssid));
                            // Only SSIDs not already present are added; for example, a second
                            // "Office" entry is dropped even if its strength differs.
                            if (foundIndex < 0)
                            {
                                WifiNetworks.Add(network);
                            }
                        }

                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            // The collection is rebuilt rather than sorted in place, and the
                            // setter notifies bindings of the new instance.
                            WifiNetworks = new ObservableRangeCollection<WifiNetwork>(WifiNetworks.OrderBy(o => o.Ssid.ToUpper()));
                        }
                        else
                        {
                            WifiNetworks = new ObservableRangeCollection<WifiNetwork>(WifiNetworks.OrderByDescending(o => o.Strength));
                        }
                        OnPropertyChanged("WifiNetworks");
                    }
                }
                _dataString = "";
            } 
        }

        public async void getDeviceId()
        {
            // The status indicator stays visible until a getAccessPoints reply with status 0
            // arrives or parsing fails.
            ShowStatus = true;
            Status = "Getting device id...";

            byte[] getDeviceIdRequest = Helpers.Messages.NewBaseRequest("getDeviceId");
            await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, getDeviceIdRequest);
        }

        private async void GetNetworks()
        {
            // The list is cleared before the request, so results from an earlier scan do not mix
            // with the new ones.
            WifiNetworks.Clear();
            Status = "Scanning for networks...";
            ShowStatus = true;

            byte[] accessPointsRequest = Helpers.Messages.NewBaseRequest("getAccessPoints");
            await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, accessPointsRequest);
        }

        string _deviceVersion;
        public string DeviceVersion
        {
            get => _deviceVersion;

            set
            {
                if (_deviceVersion != value)
                {
                    _deviceVersion = value;
                    OnPropertyChanged();
                }
            }
        }

        bool _isOn;
        public bool IsOn
        {
            get => _isOn;
            set
            {
                _isOn = value;
                OnPropertyChanged("IsOn");
            }
        }

        string _status;
        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        bool _showStatus;
        public bool ShowStatus
        {
            get => _showStatus;
            set
            {
                _showStatus = value;
                OnPropertyChanged();
            }
        }
        public WifiNetwork SelectedDevice
        {
            get => selectedNetwork;
            set
            {
                SetProperty(ref selectedNetwork, value);
                if (selectedNetwork != null)
                {
                    DeviceService.Network = selectedNetwork;
                    OnPropertyChanged("selectedNetwork");
                    OnPropertyChanged("WifiNetworks");
                    // WEP networks are refused with an alert and no navigation, but they remain
                    // stored in DeviceService.Network.
                    if (selectedNetwork.Wep)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Application.Current.MainPage.DisplayAlert("Error", "This device doesn not support WEP network authentication.", "Dismiss");
                        });
                    }
                    else
                    {
                        PageService.PushPage(new WifiConnection());
                    }
                }
            }
        }

        WifiNetwork selectedNetwork;
        string _dataString;
        private async void ButtonClickCommandExe()
        {
            // Both a live BLE connection and IsOn being false are required before the cloud
            // provisioning page opens.
            if (!BLEService.IsConnected)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Please wait for the device to connect.", "Dismiss");
                return;
            }

            if (IsOn)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Please choose a network to continue.", "Dismiss");
                return;
            }
            PageService.PushPage(new CloudProvisioning());
        }
    }
}
