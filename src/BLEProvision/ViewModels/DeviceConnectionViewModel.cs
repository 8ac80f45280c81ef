/*
 * Connects to the BLE device chosen earlier, asks it for its capabilities, and opens either the
 * Wi-Fi selection page or the storage page depending on whether the device reports itself as
 * provisioned. On the first appearance it assigns the device and starts the connection.
 * Connection, disconnection, timeout and characteristic-update events arrive through
 * MessagingCenter subscriptions that exist only while the page is shown. Once connected, it
 * re-arms notifications on TX and writes a getDeviceCaps request to RX. The reply comes back in
 * chunks that are joined in _dataString until the brackets balance and then parsed as JSON.
 * ShowStatus also acts as a busy flag that blocks the button.
 */
using System.Windows.Input;
using Newtonsoft.Json;
using MvvmHelpers;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using BLEProvision.Models;
using BLEProvision.Helpers;
using BLEProvision.Services;
using BLEProvision.Views;
using System;

namespace BLEProvision.ViewModels
{
    public class DeviceConnectionViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds notification chunks until they form one JSON message; cleared after each complete
        /// message or after a parse failure.
        /// </summary>
        private string _dataString;
        private string _deviceName;
        private string _status;
        /// <summary>
        /// Set from the last isProvisioned value, or to true after an extStorageSwap message; it
        /// picks where the button navigates.
        /// </summary>
        private bool _provisioned;
        private bool _showStatus;
        /// <summary>
        /// True only until the first appearance, so coming back to this page later does not connect
        /// again.
        /// </summary>
        private bool _shouldConnect;

        public ICommand ButtonClickCommand { get; }

        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
            set
            {
                _deviceName = value;
                OnPropertyChanged(nameof(DeviceName));
            }
        }

        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public bool ShowStatus
        {
            get
            {
                return _showStatus;
            }
            set
            {
                _showStatus = value;
                OnPropertyChanged(nameof(ShowStatus));
            }
        }

        public DeviceConnectionViewModel()
        {
            ButtonClickCommand = new Command(ButtonClickCommandExe);
            _shouldConnect = true;
        }

        /// <summary>
        /// Subscribing on appearance and unsubscribing on disappearance means this instance handles
        /// no BLE events while another page is on top.
        /// </summary>
        protected override void CurrentPageOnAppearing(object sender, EventArgs eventArgs)
        {
            MessagingCenter.Subscribe<DeviceEventArgs>(this, "Ble Device Connected", HandleDeviceConnected);
            MessagingCenter.Subscribe<DeviceErrorEventArgs>(this, "Ble Device Disconnected", HandleDeviceDisconnected);
            MessagingCenter.Subscribe<BleScanArgs>(this, "Connection Timed Out", HandlerConnectionTimedOut);
            MessagingCenter.Subscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged", HandlerCharacteristicChanged);

            if (_shouldConnect)
            {
                Connect();
                _shouldConnect = false;
            }
        }

        /// <summary>
        /// The message names and argument types must match the Subscribe calls exactly, or the
        /// handlers stay registered after the page is hidden.
        /// </summary>
        protected override void CurrentPageOnDisappearing(object sender, EventArgs eventArgs)
        {
            MessagingCenter.Unsubscribe<DeviceEventArgs>(this, "Ble Device Connected");
            MessagingCenter.Unsubscribe<DeviceErrorEventArgs>(this, "Ble Device Disconnected");
            MessagingCenter.Unsubscribe<BleScanArgs>(this, "Connection Timed Out");
            MessagingCenter.Unsubscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged");
        }

        /// <summary>
        /// The alert is shown on the main thread because the message may arrive on a BLE callback
        /// thread; the user is then returned to the root page.
        /// </summary>
        void HandlerConnectionTimedOut(BleScanArgs evnt)
        {
            ShowStatus = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.DisplayAlert("Error",
                                                            "Connection attempt timed out.", "Dismiss");
            });
            PageService.PopToRoot();
        }

        async void HandleDeviceConnected(DeviceEventArgs a)
        {
            // Notifications on TX are switched off and back on before the request is written, so
            // the reply to getDeviceCaps arrives as CharacteristicChanged messages.
            await BLEService.DisableCharacteristicNotifications(BLEProfile.TX);
            Status = "Retrieving device status...";
            ShowStatus = true;
            await BLEService.EnableCharacteristicNotifications(BLEProfile.TX);
            checkStatus();
        }

        /// <summary>
        /// Only sends the request; the reply is handled in HandlerCharacteristicChanged.
        /// </summary>
        async void checkStatus()
        {
            var msg = Messages.NewBaseRequest("getDeviceCaps");
            await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, msg);
        }

        void ButtonClickCommandExe()
        {
            // Ignored while a status is shown, so the button does nothing during connecting or
            // querying. Afterwards it reopens the page chosen by the last capabilities reply.
            if (!ShowStatus)
            {
                if (_provisioned)
                {
                    PageService.PushPage(new ManageStorage());
                }
                else
                {
                    PageService.PushPage(new WifiSelection());
                }
            }
        }

        void HandleDeviceDisconnected(DeviceErrorEventArgs e)
        {
            ShowStatus = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.DisplayAlert("Error", "Device disconnected unexpectedly.", "Dismiss");
            });

            PageService.PopToRoot();

        }

        async void Connect()
        {
            // Uses the device stored in DeviceService; success is reported later through the "Ble
            // Device Connected" message rather than by this await.
            BLEService.AssignDevice(DeviceService.Device.BleDevice);
            DeviceName = DeviceService.Device.BleDevice.Name;
            Status = "Connecting to device...";
            ShowStatus = true;
            await BLEService.Connect();
        }

        void HandlerCharacteristicChanged(CharacteristicUpdatedEventArgs evnt)
        {
            // Notifications can split one JSON message across several chunks, so each chunk is
            // appended here.
            _dataString += evnt.Characteristic.StringValue;

            // More closing than opening brackets means the buffer starts mid-message, for example
            // a stray tail from an earlier reply, so it is discarded.
            if (Messages.BracketsCountClose(_dataString) > Messages.BracketsCountOpen(_dataString))
            {
                _dataString = "";
            }

            // A message counts as complete when Messages.BracketsCountTotal reports zero and the
            // text is longer than two characters, which rules out something as short as "{}".
            if (_dataString.Length > 2 && Messages.BracketsCountTotal(_dataString) == 0)
            {
                MessageResponseBase baseResponse = new MessageResponseBase();

                try
                {

                    baseResponse = JsonConvert.DeserializeObject<MessageResponseBase>(_dataString);
                }
                catch
                {
                    // Malformed JSON discards the buffer and hides the status, which re-enables
                    // the button on this page.
                    _dataString = "";
                    ShowStatus = false;
                    return;
                }

                if (baseResponse.type.Equals("getDeviceCaps"))
                {
                    // A getDeviceCaps reply without "data" is skipped, and the buffer is still
                    // cleared below.
                    if (_dataString.Contains("data"))
                    {
                        MessageResponseGetCaps deviceCaps;
                        try
                        {
                            deviceCaps =
                                JsonConvert.DeserializeObject<MessageResponseGetCaps>(_dataString);
                        }
                        catch
                        {
                            _dataString = "";
                            ShowStatus = false;
                            return;
                        }
                        ShowStatus = false;
                        // The flag is stored first so the button can reopen the same page after
                        // the user navigates back.
                        _provisioned = deviceCaps.data.isProvisioned;

                        if (deviceCaps.data.isProvisioned)
                        {
                            PageService.PushPage(new ManageStorage());
                        }
                        else
                        {
                            PageService.PushPage(new WifiSelection());
                        }
                    }
                }
                else if (baseResponse.type.Equals("extStorageSwap"))
                {

                    // An extStorageSwap message marks the device provisioned and opens the storage
                    // page without reading its status or data.
                    _provisioned = true;
                    PageService.PushPage(new ManageStorage());
                }

                // Cleared after every complete message, including unrecognised types, so the next
                // message starts from an empty buffer.
                _dataString = "";
            }
        }
    }
}
