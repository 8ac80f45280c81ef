/*
 * View model for sending a provisioning URL with a username and password to the connected device
 * over BLE. The button writes a request to the RX characteristic, and the device's replies arrive
 * as CharacteristicChanged messages from the TX characteristic. HandlerCharacteristicChanged joins
 * those chunks into one buffer, parses it, and updates Status and Connecting. While Connecting is
 * true, timeoutChecker re-arms itself every 10 seconds as long as some activity has set
 * _timeoutDelay since its last check. Both success and a timeout return to the root page.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmHelpers;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using BLEProvision.Helpers;
using BLEProvision.Models;
using BLEProvision.Services;

namespace BLEProvision.ViewModels
{
    public class CloudProvisioningViewModel : BaseViewModel
    {
        public ICommand ButtonClickCommand { get; }

        /// <summary>
        /// Key that the Url getter and setter share in Application.Current.Properties to persist
        /// the provisioning URL.
        /// </summary>
        public static string ProvisioningURLKey = "ProvisioningUrl";
        public string username = "";

        public string password = "";

        /// <summary>
        /// Buffer of TX notification chunks. It grows until Messages.GetParsableString returns
        /// something, and it is emptied on appearing and after each parse attempt.
        /// </summary>
        string _dataString = "";
        bool _connecting;
        string _status = "provisioning...";
        string _url = "https://demo.provisioning.example/ig/";
        /// <summary>
        /// Activity flag. Sending a request or receiving a parseable reply sets it, and each
        /// timeoutChecker pass clears it.
        /// </summary>
        bool _timeoutDelay = false;

        public CloudProvisioningViewModel()
        {
            ButtonClickCommand = new Command(ButtonClickCommandExe);
        }

        protected override void CurrentPageOnAppearing(object sender, EventArgs eventArgs)
        {
            _dataString = "";
            // These subscriptions are removed on disappearing, so replies and connection events
            // are handled only while this page is shown.
            MessagingCenter.Subscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged", HandlerCharacteristicChanged);
            MessagingCenter.Subscribe<DeviceEventArgs>(this, "Ble Device Connected", HandleDeviceConnected);
        }

        protected override void CurrentPageOnDisappearing(object sender, EventArgs eventArgs)
        {
            MessagingCenter.Unsubscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged");
            MessagingCenter.Unsubscribe<DeviceEventArgs>(this, "Ble Device Connected");
        }

        private async void HandleDeviceConnected(DeviceEventArgs a)
        {

            // Disabling and then re-enabling TX notifications on each connection subscribes
            // afresh, so the device's replies keep reaching HandlerCharacteristicChanged after a
            // reconnect.
            await BLEService.DisableCharacteristicNotifications(BLEProfile.TX);
            await BLEService.EnableCharacteristicNotifications(BLEProfile.TX);
        }

        private async void ButtonClickCommandExe()
        {
            // Only empty strings are rejected; whitespace counts as input.
            if (username != "" && password != "")
            {
                // The flag is set before the checker starts, so the first check 10 seconds later
                // re-arms rather than timing out.
                _timeoutDelay = true;
                Connecting = true;
                timeoutChecker();
                // The request uses _url as it currently stands. That value reflects the stored
                // property only if the Url getter or setter has already run; otherwise it is the
                // default.
                byte[] userNetworkRequest = Helpers.Messages.NewProvisionUrlRequest(_url, username, password);
                await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, userNetworkRequest);
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Please enter a username and password", "Dismiss");
            }
        }

        private void HandlerCharacteristicChanged(CharacteristicUpdatedEventArgs evnt)
        {
            _dataString += evnt.Characteristic.StringValue;

            string parseable = Helpers.Messages.GetParsableString(_dataString);

            // An empty result means the reply is still incomplete, so the buffer is kept and the
            // next notification is appended to it.
            if (parseable.Length > 0)
            {
                _timeoutDelay = true;
                MessageResponseBase baseResponse = new MessageResponseBase();
                try
                {
                    baseResponse = JsonConvert.DeserializeObject<MessageResponseBase>(parseable);
                }
                catch (Exception ex)
                {
                    _dataString = "";
                    return;
                }
                
                _dataString = "";

                // Only provisionURL replies are acted on. Status 1 means still in progress, 0
                // means success, -3 means a credentials error, and any other negative value is a
                // general error. The -3 case is tested before the generic negative case so that it
                // gets its own message.
                if (baseResponse.type == "provisionURL")
                {
                    if (baseResponse.status == 1)
                    {
                        Connecting = true;
                        try
                        {
                            MessageResponseProvision provBase = JsonConvert.DeserializeObject<MessageResponseProvision>(parseable);
                            // For example, an operation of "connect" makes Status read
                            // "connecting...".
                            Status = provBase.data.operation + "ing...";
                        }
                        catch (Exception ex)
                        {
                            _dataString = "";
                        }
                    }
                    else if(baseResponse.status == 0)
                    {
                        Connecting = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Application.Current.MainPage.DisplayAlert("Success", "Device Provisioned", "Dismiss");
                        });
                        // After success, Connecting is false, so the pending timeoutChecker ends
                        // without alerting.
                        PageService.PopToRoot();
                    }
                    else if (baseResponse.status == -3)
                    {
                        Connecting = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Application.Current.MainPage.DisplayAlert("Error", "Incorrect username or password: " + StatusCodes.Lookup(baseResponse.status), "Dismiss");
                        });
                    }
                    else if (baseResponse.status < 0)
                    {
                        Connecting = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Application.Current.MainPage.DisplayAlert("Error", "Error Provisioning: " + StatusCodes.Lookup(baseResponse.status), "Dismiss");
                        });
                        
                    }
                }
                _dataString = "";
            }
        }

        private async void timeoutChecker()
        {
            // Trace: a click at t=0 sets the flag. At t=10 the flag is cleared and the check
            // re-arms. A reply at t=15 sets it again, and t=20 re-arms. With no activity after
            // that, t=30 shows the timeout alert and pops to root.
            await Task.Delay(10000);
            // Once Connecting is false, the chain of checks simply stops.
            if(Connecting)
            {
                if (_timeoutDelay)
                {
                    _timeoutDelay = false;
                    timeoutChecker();
                }
                else {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Application.Current.MainPage.DisplayAlert("Error", "Provisioning attempt timed out.", "Dismiss");
                    });
                    PageService.PopToRoot();
                }
            }
        }

        public string Username
        {
            get => username;
            set
            {
                username = value;
            }
        }

        public string Password
        {
            get => password;
            set
            {
                password = value;
            }
        }

        public string Url
        {
            get
            {
                // The stored value replaces the field on every read, so a previously saved URL
                // wins over the default.
                if (Application.Current.Properties.ContainsKey(ProvisioningURLKey))
                {
                    _url = (string)Application.Current.Properties[ProvisioningURLKey];
                }
                return _url;
            }

            set
            {
                // Only a changed value is persisted and announced to bindings.
                if (_url != value)
                {
                    _url = value;
                    Application.Current.Properties[ProvisioningURLKey] = _url;
                    Application.Current.SavePropertiesAsync();
                    OnPropertyChanged("Url");
                }
            }
        }

        public bool Connecting
        {
            get => _connecting;

            set
            {
                // Bindings are notified only when the value actually changes.
                if (_connecting != value)
                {
                    _connecting = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Status
        {
            get => _status;

            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
