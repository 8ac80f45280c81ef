using BLEProvision.Helpers;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Eventing;

namespace BLEProvision
{
    public interface IDeviceSettings
    {
        void OpenSettings();
    }
}
