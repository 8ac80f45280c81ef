// Plays the phone's platform project on a console: sets up the phone's stand-ins, registers the
// platform's IDeviceSettings and runs the app on the console renderer.
// Usage: dotnet run --project example [-- GATEWAYS.json] [--bluetooth-off] [--deny-location]
using System;
using System.IO;
using System.Linq;
using BLEProvision;
using IG60;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;

namespace Example
{
    // The phone's settings page: the user switches Bluetooth on there.
    public class DeviceSettings : IDeviceSettings
    {
        public void OpenSettings()
        {
            CrossBluetoothLE.Current.State = BluetoothState.On;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Gateway.Load(args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "gateways.json"));
            Device.RuntimePlatform = Device.Android;
            CrossBluetoothLE.Current.State = args.Contains("--bluetooth-off") ? BluetoothState.Off : BluetoothState.On;
            CrossPermissions.Current.Answer = args.Contains("--deny-location") ? PermissionStatus.Denied : PermissionStatus.Granted;
            DependencyService.Register<IDeviceSettings, DeviceSettings>();
            ConsolePlatform.Run(() => new App(), Console.In, Console.Out);
        }
    }
}
