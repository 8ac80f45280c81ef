/*
 * Collects credentials for the network stored in DeviceService.Network and asks the device to join
 * it. The button sends an open, WPA-PSK or EAP connectAP request depending on the network's flags,
 * refuses WEP, and starts a timeout watcher. Replies arrive as notification chunks joined in
 * _dataString, and Messages.GetParsableString extracts a complete message from them. A connectAP
 * status of 0 marks the network connected, stores it back in DeviceService and opens cloud
 * provisioning. Status 1 keeps waiting, and negative statuses show an error looked up in
 * StatusCodes. Every incoming chunk resets the timeout grace flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using BLEProvision.Models;
using BLEProvision.Helpers;
using BLEProvision.Services;
using BLEProvision.Views;
using LeoJHarris.FilePicker;
using MvvmHelpers;

namespace BLEProvision.ViewModels
{
    class WifiConnectionViewModel : BaseViewModel
    {
        public ICommand fileUpload1Command { get; }
        public ICommand fileUpload2Command { get; }
        public ICommand fileUpload3Command { get; }
        public Command ButtonClickCommand { get; }
        private WifiNetwork _network;
        /// <summary>
        /// True from sending a connectAP request until a final reply; the button and timeoutChecker
        /// both test it.
        /// </summary>
        private bool _connecting;
        private string _dataString;
        private bool _disableIpv6;
        private bool _editSsid;
        private int _eapType;
        /// <summary>
        /// Grace flag for timeoutChecker. Each notification sets it true, and a timeout fires only
        /// when a check finds it still false from the previous check.
        /// </summary>
        private bool _timeoutDelay = true;
        private bool apListComplete;
        private string _ssid;

        public string Password { get; set; }
        public string Username { get; set; }
        public bool Connecting
        {
            get
            {
                return _connecting;
            }
            set
            {
                if (_connecting == value) return;

                _connecting = value;
                OnPropertyChanged(nameof(Connecting));
            }
        }

        public bool DisableIPv6
        {
            get
            {
                return _disableIpv6;
            }
            set
            {
                _disableIpv6 = value;
                OnPropertyChanged(nameof(DisableIPv6));
            }
        }

        public int EapType
        {
            get
            {
                return _eapType;
            }
            set
            {
                // Changes to EapType also raise notifications for ShowCertificates and
                // ShowUsername, because both are computed from it.
                _eapType = value;
                OnPropertyChanged(nameof(EapType));
                OnPropertyChanged(nameof(ShowCertificates));
                OnPropertyChanged(nameof(ShowUsername));
            }
        }

        public bool EditSSID
        {
            get
            {
                return _editSsid;
            }
            set
            {
                if (_editSsid == value) return;

                _editSsid = value;
                OnPropertyChanged(nameof(EditSSID));
            }
        }

        public bool ShowCertificates
        {
            get
            {
                // True only when the selected EAP method is the EAPType.EAP value.
                return EapType == (int)EAPType.EAP;
            }
        }

        public bool ShowPassword
        {
            get
            {
                // This and ShowPicker read the network captured in the constructor, so neither
                // raises its own change notification.
                return _network.Psk || _network.Eap;
            }
        }

        public bool ShowPicker
        {
            get
            {
                return _network.Eap;
            }
        }

        public bool ShowUsername
        {
            get
            {
                // A username is asked for on EAP networks unless the EAP method is EAPType.EAP.
                return _network.Eap && !(EapType == (int)EAPType.EAP);
            }
        }

        public string Ssid
        {
            get
            {
                return _ssid;
            }
            set
            {
                if (_ssid == value) return;

                _ssid = value;
                OnPropertyChanged(nameof(Ssid));
            }
        }

        public WifiConnectionViewModel()
        {
            // The network is read once here; any later change to DeviceService.Network is not seen
            // by this instance.
            _network = DeviceService.Network;
            Ssid = _network.Ssid;
            // A network listed under the SSID "Hidden Network" lets the user type the real SSID.
            if (Ssid.Equals("Hidden Network"))
            {
                EditSSID = true;
            }
            fileUpload1Command = new Command(fileUpload1CommandExe);
            fileUpload2Command = new Command(fileUpload2CommandExe);
            fileUpload3Command = new Command(fileUpload3CommandExe);
            ButtonClickCommand = new Command(ButtonClickCommandExe);
        }

        protected override void CurrentPageOnAppearing(object sender, EventArgs eventArgs)
        {
            _dataString = "";
            MessagingCenter.Subscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged", HandlerCharacteristicChanged);
            MessagingCenter.Subscribe<DeviceEventArgs>(this, "Ble Device Connected", HandleDeviceConnected);
        }

        protected override void CurrentPageOnDisappearing(object sender, EventArgs eventArgs)
        {
            MessagingCenter.Unsubscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged");
            MessagingCenter.Unsubscribe<DeviceEventArgs>(this, "Ble Device Connected");
        }

        private async void ButtonClickCommandExe()
        {
            // When the network is already joined, the button goes straight on to cloud
            // provisioning without sending a request.
            if (_network.Connected)
            {
                PageService.PushPage(new CloudProvisioning());
                return;
            }

            if (!Connecting)
            {
                // Psk is checked before Eap and Wep, so a network with more than one flag set gets
                // the first matching request. A password of only whitespace counts as missing.
                if (_network.Psk)
                {
                    if (!string.IsNullOrWhiteSpace(Password))
                    {
                        Connecting = true;
                        var msg = Messages.NewConnectAPWPARequest(DisableIPv6, Ssid, Password);
                        await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, msg);
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Error",
                                                            "Please enter a password", "Dismiss");
                    }
                }
                else if (_network.Eap)
                {
                    if (!string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password))
                    {

                        Connecting = true;
                        var msg = Messages.NewConnectAPPEAPRequest((EAPType)EapType,DisableIPv6, Ssid, Username, Password);
                        await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, msg);
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Error",
                                                            "Please enter a username & password", "Dismiss");
                    }
                }
                else if (_network.Wep)
                {
                    await Application.Current.MainPage.DisplayAlert("Error",
                                                                "WEP Networks are not supported", "Dismiss");
                }
                else
                {
                    // A network with no security flag gets an open request without credentials.
                    Connecting = true;
                    var msg = Messages.NewConnectAPOpenRequest(DisableIPv6, Ssid);
                    await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, msg);
                }

                // Connecting is true only when a request was sent, so failed validation and WEP
                // start no timer.
                if (Connecting)
                {
                    _timeoutDelay = true;
                    timeoutChecker();
                }
            }
        }

        /// <summary>
        /// All three upload commands open the platform file picker and show any exception's full
        /// ToString text in an alert.
        /// </summary>
        private async void fileUpload1CommandExe()
        {
            try
            {
                await LeoJHarris.FilePicker.CrossFilePicker.Current.PickFileAsync();
            }
            catch(Exception e)
            {
                await Application.Current.MainPage.DisplayAlert("Error",
                                                            e.ToString(), "Dismiss");
            }
        }

        private async void fileUpload2CommandExe()
        {
            try
            {
                await LeoJHarris.FilePicker.CrossFilePicker.Current.PickFileAsync();
            }
            catch (Exception e)
            {
                await Application.Current.MainPage.DisplayAlert("Error",
                                                            e.ToString(), "Dismiss");
            }
        }

        private async void fileUpload3CommandExe()
        {
            try
            {
                await LeoJHarris.FilePicker.CrossFilePicker.Current.PickFileAsync();
            }
            catch (Exception e)
            {
                await Application.Current.MainPage.DisplayAlert("Error",
                                                            e.ToString(), "Dismiss");
            }
        }

        async void timeoutChecker()
        {
            // Example: a request is sent at 0 s and no reply comes. The check at 10 s uses up the
            // grace flag, and the check at 20 s times out. A chunk arriving at 15 s sets the flag
            // again and pushes the timeout to 30 s.
            await Task.Delay(10000);

            // A final reply sets Connecting to false, so the chain stops at its next check without
            // an alert.
            if (Connecting)
            {
                if (_timeoutDelay)
                {
                    _timeoutDelay = false;
                    timeoutChecker();
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Application.Current.MainPage.DisplayAlert("Error",
                                                                    "Connection attempt timed out.", "Dismiss");
                    });
                    PageService.PopToRoot();
                }
            }
        }

        async void HandleDeviceConnected(DeviceEventArgs a)
        {
            // After a reconnect, notifications on TX are turned off and on again so connectAP
            // replies still arrive.
            await BLEService.DisableCharacteristicNotifications(BLEProfile.TX);
            await BLEService.EnableCharacteristicNotifications(BLEProfile.TX);
        }

        void HandlerCharacteristicChanged(CharacteristicUpdatedEventArgs evnt)
        {
            // Any incoming chunk counts as activity and postpones the timeout by one check.
            _timeoutDelay = true;
            _dataString += evnt.Characteristic.StringValue;
            // An empty result means no complete message is in the buffer yet.
            var response = Messages.GetParsableString(_dataString);
            if (response.Length > 0)
            {
                MessageResponseBase baseResponse;
                try
                {

                    baseResponse =
                        JsonConvert.DeserializeObject<MessageResponseBase>(response);
                }
                catch (Exception)
                {
                    // On a parse failure the buffer is kept, so later chunks are appended to it.
                    return;
                }

                // Cleared only after a successful parse; messages of other types are then ignored.
                _dataString = "";

                if (baseResponse.type == "connectAP")
                {
                    // Status 1 means the attempt is still in progress, so Connecting returns to
                    // true and the timeout chain continues. Positive statuses other than 1 leave
                    // it false with no message.
                    Connecting = false;
                    if (baseResponse.status == 1)
                    {
                        Connecting = true;
                    }
                    else if (baseResponse.status == 0)
                    {
                        // The updated network is written back to DeviceService so later pages see
                        // it as connected.
                        _network.Connected = true;
                        DeviceService.Network = _network;
                        PageService.PushPage(new CloudProvisioning());
                    }
                    else if (baseResponse.status < 0)
                    {
                        // Connecting is already false here, so the user can retry at once; the
                        // code is shown as text from StatusCodes.Lookup.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Application.Current.MainPage.DisplayAlert("Error",
                                                                        "Failed to connect to: " + Ssid + ", Error: " + StatusCodes.Lookup(baseResponse.status),
                                                                        "Dismiss");
                        });

                    }
                }
            }
        }
    }
}
