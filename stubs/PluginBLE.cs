// Stand-in for Plugin.BLE, which no registry serves here, over a radio that is not here either: the devices
// "in range" are the IG60 gateway stand-ins the host puts into CrossBluetoothLE.Current.Adapter.DevicesInRange (Gateway.Load).
// Only the members BLEProvision calls, with Plugin.BLE's signatures. Its events are raised on the UI thread
// when a platform runs (Device.BeginInvokeOnMainThread).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using IG60;
using Xamarin.Forms;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static BluetoothLE Current { get; } = new BluetoothLE();
    }

    public class BluetoothLE : IBluetoothLE
    {
        /// <summary>
        /// Settable here, starting at On; Plugin.BLE reports the radio's state and offers no
        /// setter.
        /// </summary>
        public BluetoothState State { get; set; } = BluetoothState.On;
        public bool IsOn => State == BluetoothState.On;
        public Adapter Adapter { get; } = new Adapter();
        IAdapter IBluetoothLE.Adapter => Adapter;
    }

    public class Adapter : IAdapter
    {
        /// <summary>
        /// Fixed at 10 s; Plugin.BLE has a settable ScanTimeout with the same default.
        /// </summary>
        private const int ScanTimeout = 10000;

        private CancellationTokenSource _scan = new CancellationTokenSource();

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public List<Gateway> DevicesInRange { get; } = new List<Gateway>();

        /// <summary>
        /// Ignores deviceFilter, allowDuplicatesKey and cancellationToken, which Plugin.BLE
        /// applies; only StopScanningForDevicesAsync or a new scan ends this one.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            _scan.Cancel();
            var scan = _scan = new CancellationTokenSource();
            try
            {
                foreach (var device in DevicesInRange.Where(d => serviceUuids == null || serviceUuids.Any(d.Advertises)).ToList())
                {
                    await Task.Delay(200, scan.Token);
                    Raise(() => DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device }));
                }
                await Task.Delay(ScanTimeout, scan.Token);
                Raise(() => ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty));
            }
            catch (TaskCanceledException)
            {
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            _scan.Cancel();
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                await ((Gateway)device).Connect(cancellationToken);
            }
            catch (TaskCanceledException)
            {
                throw new DeviceConnectionException(device.Id, device.Name, "The connection attempt was cancelled.");
            }
            Raise(() => DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device }));
        }

        /// <summary>
        /// Raises no event; Plugin.BLE raises DeviceDisconnected once the link is down.
        /// </summary>
        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((Gateway)device).Disconnect();
            return Task.CompletedTask;
        }

        // The device has gone out of range or dropped the link.
        public void LoseConnection(IDevice device)
        {
            ((Gateway)device).Disconnect();
            Raise(() => DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device, ErrorMessage = "Connection lost" }));
        }

        private static void Raise(Action action)
        {
            Device.BeginInvokeOnMainThread(action);
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// Plugin.BLE's enum also has Unknown, Unavailable, Unauthorized, TurningOn and TurningOff.
    /// </summary>
    public enum BluetoothState
    {
        On,
        Off
    }

    /// <summary>
    /// Plugin.BLE's enum also has Limited.
    /// </summary>
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// Plugin.BLE's enum also has WithoutResponse.
    /// </summary>
    public enum CharacteristicWriteType
    {
        Default,
        WithResponse
    }

    public struct ConnectParameters
    {
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        bool IsOn { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default(CancellationToken));
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken));
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }

        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        byte[] Value { get; }
        string StringValue { get; }
        CharacteristicWriteType WriteType { get; set; }

        Task<bool> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        /// <summary>
        /// Drops deviceId and deviceName, which Plugin.BLE's exception keeps as properties.
        /// </summary>
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
        }
    }
}
