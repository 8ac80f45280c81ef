/*
 * Declares a contract with one parameterless, void method, OpenSettings.
 */
using BLEProvision.Helpers;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;

namespace BLEProvision
{
    public interface IDeviceSettings
    {
        void OpenSettings();
    }
}
