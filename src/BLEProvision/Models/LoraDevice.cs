/*
 * Wraps a discovered BLE device, copying its name once, at construction, into Text.
 */
using Plugin.BLE.Abstractions.Contracts;

namespace BLEProvision.Models
{
    public class LoraDevice
    {
        public LoraDevice(IDevice bleDevice)
        {
            BleDevice = bleDevice;
            Text = bleDevice.Name;
        }

        public IDevice BleDevice { get; }
        public string Text { get; }
    }
}
