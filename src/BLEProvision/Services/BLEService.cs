/*
 * Wraps the BLE adapter in one static adapter, Bluetooth handle and selected device shared by
 * every caller, and reports results as MessagingCenter messages rather than return values.
 * BLEServiceInit must run first, since the other members read _adapter or _bluetoothLE;
 * AssignDevice must precede Connect and any characteristic call. Each notification from the device
 * is passed on as a "CharacteristicChanged" message. A lost connection is announced and followed
 * by a new Connect attempt.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using BLEProvision.Models;

namespace BLEProvision.Services
{
    public static class BLEService
    {
        private const int ConnectTimeout = 10000;
        private const int ChunkSize = 20;

        private static IBluetoothLE _bluetoothLE;
        private static IAdapter _adapter;
        private static IDevice _device;

        public static bool IsConnected
        {
            get
            {
                return _device != null && _device.State == DeviceState.Connected;
            }
        }

        public static void BLEServiceInit()
        {
            // Guards against subscribing twice; without it, each call would add another set of
            // handlers and every event would send duplicate messages.
            if (_adapter != null)
            {
                return;
            }

            _bluetoothLE = CrossBluetoothLE.Current;
            _adapter = CrossBluetoothLE.Current.Adapter;

            // The message strings are the keys that subscribers must use to receive these events.
            _adapter.DeviceDiscovered += (sender, e) => MessagingCenter.Send(new LoraDevice(e.Device), "Ble Device Discovered");
            _adapter.ScanTimeoutElapsed += (sender, e) => MessagingCenter.Send(new BleScanArgs(), "Scan Elapsed");
            _adapter.DeviceConnected += (sender, e) => MessagingCenter.Send(e, "Ble Device Connected");
            _adapter.DeviceConnectionLost += HandleConnectionLost;
        }

        public static bool getBluetoothState()
        {
            return _bluetoothLE.IsOn;
        }

        public static void StartScan()
        {
            _adapter.StartScanningForDevicesAsync(new[] { BLEProfile.SERVICE });
        }

        public static void StopScan()
        {
            _adapter.StopScanningForDevicesAsync();
        }

        public static void AssignDevice(IDevice device)
        {
            _device = device;
        }

        public static async Task Connect()
        {
            try
            {
                // The token cancels the attempt after ConnectTimeout. Any failure, timeout or
                // otherwise, is reported only as a "Connection Timed Out" message, so the returned
                // task completes normally.
                using (var timeout = new CancellationTokenSource(ConnectTimeout))
                {
                    await _adapter.ConnectToDeviceAsync(_device, cancellationToken: timeout.Token);
                }
            }
            catch (Exception)
            {
                MessagingCenter.Send(new BleScanArgs(), "Connection Timed Out");
            }
        }

        public static void Disconnect()
        {
            _adapter.DisconnectDeviceAsync(_device);
        }

        public static async Task EnableCharacteristicNotifications(Guid characteristicId)
        {
            var characteristic = await GetCharacteristic(characteristicId);
            // Removing before adding keeps a single subscription when this is called again for the
            // same characteristic, so each notification is sent once.
            characteristic.ValueUpdated -= HandleValueUpdated;
            characteristic.ValueUpdated += HandleValueUpdated;
            await characteristic.StartUpdatesAsync();
        }

        public static async Task DisableCharacteristicNotifications(Guid characteristicId)
        {
            if (!IsConnected)
            {
                return;
            }

            var characteristic = await GetCharacteristic(characteristicId);
            characteristic.ValueUpdated -= HandleValueUpdated;
            await characteristic.StopUpdatesAsync();
        }

        public static async Task WriteCharacteristicWithResp(Guid characteristicId, byte[] data)
        {
            // A write while disconnected is dropped without any message.
            if (!IsConnected)
            {
                return;
            }

            var characteristic = await GetCharacteristic(characteristicId);
            characteristic.WriteType = CharacteristicWriteType.WithResponse;
            // Sends at most ChunkSize bytes per write, each awaited before the next: a 45-byte
            // request goes out as 20, 20 and 5 bytes, in order.
            for (int i = 0; i < data.Length; i += ChunkSize)
            {
                await characteristic.WriteAsync(data.Skip(i).Take(ChunkSize).ToArray());
            }
        }

        private static async Task<ICharacteristic> GetCharacteristic(Guid characteristicId)
        {
            var service = await _device.GetServiceAsync(BLEProfile.SERVICE);
            return await service.GetCharacteristicAsync(characteristicId);
        }

        private static void HandleValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            MessagingCenter.Send(e, "CharacteristicChanged");
        }

        /// <summary>
        /// async void because it is an event handler; Connect catches its own exceptions, so none
        /// escape here.
        /// </summary>
        private static async void HandleConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            MessagingCenter.Send(e, "Ble Device Disconnected");
            await Connect();
        }
    }
}
