/*
 * Shows the device's version and its internal and external storage figures, and lets the user
 * start an external card swap. Each appearance clears the buffer, subscribes to BLE messages and
 * sends getDeviceId. That reply sets DeviceVersion and triggers getStorageInfo, whose reply fills
 * the storage properties. Swap replies turn the device's state into a Status message, and a swap
 * reply with status 0 waits six seconds and requests storage info again. Every request is written
 * to RX. Replies arrive as notification chunks that are joined in _dataString until the brackets
 * balance and then parsed as JSON. ShowStatus marks a pending request or an empty card slot.
 */
using System;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using BLEProvision.Models;
using BLEProvision.Helpers;
using BLEProvision.Services;
using MvvmHelpers;
using Newtonsoft.Json;

namespace BLEProvision.ViewModels
{
    class ManageStorageViewModel : BaseViewModel
    {
        public Command ButtonRefreshStorage { get; }
        public Command ButtonSwapStorage { get; }

        /// <summary>
        /// Set once a storage-info reply has been parsed and never reset, so a reconnect only
        /// requests storage info if none has arrived yet.
        /// </summary>
        private bool _gotStorageInfo;
        private bool _showStatus;
        private string _dataString;
        private string _deviceName;
        private string _deviceVersion;
        private string _status;
        /// <summary>
        /// Copied from the device's canSwap value; the swap button requires it.
        /// </summary>
        private bool _storageCanSwap;
        /// <summary>
        /// The four storage fields hold raw byte counts as sent by the device.
        /// </summary>
        private long _storageExtBytesFree;
        private long _storageExtBytesTotal;
        private long _storageIntBytesFree;
        private long _storageIntBytesTotal;

        public bool ShowStatus
        {
            get
            {
                return _showStatus;
            }
            set
            {
                // An unchanged value skips the change notification.
                if (_showStatus == value) return;

                _showStatus = value;
                OnPropertyChanged(nameof(ShowStatus));
            }
        }

        public bool StorageCanSwap
        {
            get
            {
                return _storageCanSwap;
            }
            set
            {
                _storageCanSwap = value;
                OnPropertyChanged(nameof(StorageCanSwap));
            }
        }

        public long StorageExtBytesFree
        {
            get
            {
                // The setter stores bytes and the getter returns whole millions of bytes,
                // truncated; for example, 1,999,999 bytes reads as 1 and 999,999 reads as 0.
                return _storageExtBytesFree / 1000000;
            }
            set
            {
                if (_storageExtBytesFree == value) return;

                _storageExtBytesFree = value;
                OnPropertyChanged(nameof(StorageExtBytesFree));
            }
        }

        public long StorageExtBytesTotal
        {
            get
            {
                return _storageExtBytesTotal / 1000000;
            }
            set
            {
                if (_storageExtBytesTotal == value) return;

                _storageExtBytesTotal = value;
                OnPropertyChanged(nameof(StorageExtBytesTotal));
            }
        }

        public long StorageIntBytesFree
        {
            get
            {
                return _storageIntBytesFree / 1000000;
            }
            set
            {
                if (_storageIntBytesFree == value) return;

                _storageIntBytesFree = value;
                OnPropertyChanged(nameof(StorageIntBytesFree));
            }
        }

        public long StorageIntBytesTotal
        {
            get
            {
                return _storageIntBytesTotal/1000000;
            }
            set
            {
                if (_storageIntBytesTotal == value) return;

                _storageIntBytesTotal = value;
                OnPropertyChanged(nameof(StorageIntBytesTotal));
            }
        }

        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
            set
            {
                if (_deviceName == value) return;

                _deviceName = value;
                OnPropertyChanged(nameof(DeviceName));
            }
        }

        public string DeviceVersion
        {
            get
            {
                return _deviceVersion;
            }
            set
            {
                if (_deviceVersion == value) return;

                _deviceVersion = value;
                OnPropertyChanged(nameof(DeviceVersion));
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
                if (_status == value) return;

                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public ManageStorageViewModel()
        {
            ButtonRefreshStorage = new Command(ButtonCommandRefreshStorage);
            ButtonSwapStorage = new Command(ButtonCommandSwapStorage);
        }

        protected override void CurrentPageOnAppearing(object sender, EventArgs eventArgs)
        {
            // Clearing the buffer stops chunks left over from earlier traffic from being joined to
            // the first reply.
            _dataString = "";
            DeviceName = DeviceService.Device.BleDevice.Name;
            MessagingCenter.Subscribe<DeviceEventArgs>(this, "Ble Device Connected", HandleDeviceConnected);
            MessagingCenter.Subscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged", HandlerCharacteristicChanged);
            // Starts the chain getDeviceId, then getStorageInfo; each request is sent from the
            // handler for the previous reply.
            getDeviceId();
        }

        protected override void CurrentPageOnDisappearing(object sender, EventArgs eventArgs)
        {
            MessagingCenter.Unsubscribe<DeviceEventArgs>(this, "Ble Device Connected");
            MessagingCenter.Unsubscribe<CharacteristicUpdatedEventArgs>(this, "CharacteristicChanged");
        }

        void ButtonCommandSwapStorage()
        {
            // Swapping needs no pending request and a device that allows it. The "No Card" status
            // also keeps ShowStatus true, so it blocks the swap too.
            if(!ShowStatus && StorageCanSwap)
            {
                extStorageSwap();
            }
        }

        void ButtonCommandRefreshStorage()
        {
            getStorageInfo();
        }

        async void HandleDeviceConnected(DeviceEventArgs a)
        {
            // After a reconnect, notifications on TX are re-armed so replies keep arriving as
            // CharacteristicChanged messages.
            await BLEService.DisableCharacteristicNotifications(BLEProfile.TX);
            await BLEService.EnableCharacteristicNotifications(BLEProfile.TX);

            if (!_gotStorageInfo)
            {
                getStorageInfo();
            }
        }

        async void HandlerCharacteristicChanged(CharacteristicUpdatedEventArgs evnt)
        {
            _dataString += evnt.Characteristic.StringValue;

            // More closing than opening brackets means the buffer holds the tail of an earlier
            // message, so it is dropped.
            if (Messages.BracketsCountClose(_dataString) > Messages.BracketsCountOpen(_dataString))
            {
                _dataString = "";
            }

            // Complete when Messages.BracketsCountTotal reports zero and the text is longer than
            // two characters.
            if (_dataString.Length > 2 && Messages.BracketsCountTotal(_dataString) == 0)
            {
                MessageResponseBase baseResponse = new MessageResponseBase();

                try
                {

                    baseResponse = JsonConvert.DeserializeObject<MessageResponseBase>(_dataString);
                }
                catch
                {
                    // Any JSON that fails to parse discards the buffer and clears the busy status.
                    _dataString = "";
                    ShowStatus = false;
                    return;
                }

                if (baseResponse.type.Equals("getDeviceId"))
                {
                    if (_dataString.Contains("data"))
                    {
                        MessageReponseGetDeviceId deviceId;
                        try
                        {
                            deviceId =
                                JsonConvert.DeserializeObject<MessageReponseGetDeviceId>(_dataString);
                        }
                        catch
                        {
                            _dataString = "";
                            ShowStatus = false;
                            return;
                        }

                        // The version is shown first, then storage info is requested; the status
                        // stays shown until that reply arrives.
                        DeviceVersion = deviceId.data.version;

                        getStorageInfo();
                    }
                }
                else if (baseResponse.type.Equals("getStorageInfo"))
                {

                    if (_dataString.Contains("data"))
                    {

                        MessageResponseGetStorageInfo storageInfo;

                        try
                        {
                            storageInfo =
                            JsonConvert.DeserializeObject<MessageResponseGetStorageInfo>(_dataString);
                        }
                        catch
                        {
                            _dataString = "";
                            ShowStatus = false;
                            return;
                        }

                        // Marking storage info as received stops HandleDeviceConnected from asking
                        // for it again.
                        _gotStorageInfo = true;
                        StorageCanSwap = storageInfo.data.canSwap;
                        StorageExtBytesFree = storageInfo.data.extBytesFree;
                        StorageExtBytesTotal = storageInfo.data.extBytesTotal;
                        StorageIntBytesFree = storageInfo.data.intBytesFree;
                        StorageIntBytesTotal = storageInfo.data.intBytesTotal;
                        ShowStatus = false;

                        // Compares the megabyte value, so any external total under 1,000,000
                        // bytes, including 0, counts as no card. The status then stays shown,
                        // which keeps the swap button disabled.
                        if (StorageExtBytesTotal < 1)
                        {
                            Status = "No Card, insert card";
                            ShowStatus = true;
                        }
                    }
                }
                else if (baseResponse.type.Equals("extStorageSwap"))
                {
                    if (_dataString.Contains("data"))
                    {
                        MessageResponseStorageSwap response;

                        try
                        {
                            response =
                                JsonConvert.DeserializeObject<MessageResponseStorageSwap>(_dataString);
                        }
                        catch
                        {
                            _dataString = "";
                            ShowStatus = false;
                            return;
                        }
    
                        // Known swap states map to fixed messages. Any other state is shown as
                        // itself plus "...", for example "mounting" becomes "mounting...".
                        ShowStatus = true;
                        switch (response.data.state)
                        {
                            case "ejecting":
                                Status = "Stopping card";
                                break;
                            case "stopped":
                                Status = "It is now safe to eject the card";
                                break;
                            case "inserting":
                                Status = "Card ejected, insert card";
                                break;
                            case "formatting":
                                Status = "Card has been inserted, mounting";
                                break;
                            default:
                                Status = response.data.state+"...";
                                break;
                        }
                    }
                    // Checked whether or not the reply had data. Status 0 replaces the state
                    // message, waits 6000 ms and asks for storage info again so the new figures
                    // are shown.
                    if (baseResponse.status == 0)
                    {
                        Status = "Waiting for storage info update...";
                        await Task.Delay(6000);
                        getStorageInfo();
                    }
                }

                // Runs after any delay above, at the end of every complete message, whatever its
                // type.
                _dataString = "";
            }
        }

        /// <summary>
        /// getDeviceId, getStorageInfo and extStorageSwap all follow the same pattern. Each sets
        /// the busy status, then writes the request to RX. Its reply is handled in
        /// HandlerCharacteristicChanged.
        /// </summary>
        public async void getDeviceId()
        {
            ShowStatus = true;
            Status = "Getting device id...";
            var msg = Messages.NewBaseRequest("getDeviceId");
            await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, msg);
        }

        public async void getStorageInfo()
        {
            ShowStatus = true;
            Status = "Getting storage info...";
            var msg = Messages.NewBaseRequest("getStorageInfo");
            await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, msg);
        }

        public async void extStorageSwap()
        {
            ShowStatus = true;
            Status = "Swapping storage...";
            var msg = Messages.NewBaseRequest("extStorageSwap");
            await BLEService.WriteCharacteristicWithResp(BLEProfile.RX, msg);
        }
    }
}
