/*
 * End-to-end checks that drive the app through Phone on the console renderer. Each test loads
 * gateways as JSON, plays a script of commands and outside actions, and asserts on the printed
 * screens. screens[0] is the start screen, and screens[k] is printed after the k-th command
 * string. An Action step prints nothing itself, since it runs just before the next command.
 * Phone.Load turns Bluetooth on and grants location, so a test that changes either must do so
 * after Load.
 */
using System.IO;
using System.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Xamarin.Forms;
using Xunit;

namespace BLEProvision.Tests
{
    public class AppTests
    {
        /// <summary>
        /// The start screen as printed: the separator's space with no title, then the finder's
        /// labels. A screen that starts with it shows the finder page is up.
        /// </summary>
        private const string Finder = " \nSentrius™ IG Connect\nPlug in your Taldavia Sentrius™ IG60 and place it into BLE configuration mode.";

        /// <summary>
        /// Stands for the phone's settings page: opening it turns Bluetooth on, as the user would
        /// there.
        /// </summary>
        public class BluetoothSettings : IDeviceSettings
        {
            public void OpenSettings()
            {
                CrossBluetoothLE.Current.State = BluetoothState.On;
            }
        }

        [Fact]
        public void StartShowsTheGatewayFinderAndMenuTheMasterPage()
        {
            Phone.Load("[]");

            var screens = Phone.Run("menu");

            // The assert stops at the bracket that opens the finder's button, whatever that
            // button's text is.
            Assert.StartsWith(Finder + "\nMake sure the Signal 1 LED is blinking before proceeding.\n[", screens[0]);
            Assert.StartsWith(" Master View\n(empty list)", screens[1]);
        }

        [Fact]
        public void FindListsTheGatewaysInRangeButNoOtherDevice()
        {
            Phone.Load("[{'name':'IG60-1111'},{'name':'Scale','isGateway':false},{'name':'IG60-2222'}]");

            var screens = Phone.Run("wait 1.5", "wait 9.5");

            // Scale is flagged as no gateway and is not listed. At 1.5 s the button still shows
            // the scan, and at 11 s in all it reads Find Nearby Gateways again. The blank line is
            // the list's own line, which is empty once the list has items.
            Assert.EndsWith("[Scanning for Gateways...]\n\n  1. IG60-1111\n  2. IG60-2222\n", screens[1]);
            Assert.EndsWith("[Find Nearby Gateways]\n\n  1. IG60-1111\n  2. IG60-2222\n", screens[2]);
        }

        [Fact]
        public void BluetoothOffAsksToOpenTheSettingsAndFindsGatewaysOnceItIsOn()
        {
            Phone.Load("[{'name':'IG60-1111'}]");
            // Set after Load, which sets it on.
            CrossBluetoothLE.Current.State = BluetoothState.Off;
            DependencyService.Register<IDeviceSettings, BluetoothSettings>();

            // The alert shows, and Not Now leaves the list empty. Find brings the alert back. OK
            // is the first of two buttons, so it is answered true and opens the settings. The next
            // search then finds the gateway at screen 7.
            var screens = Phone.Run("wait 1", "tap Not Now", "tap Find Nearby Gateways", "wait 1", "tap OK", "tap Find Nearby Gateways", "wait 1.5");

            var alert = "ALERT Bluetooth Unavailable: Please turn bluetooth on using your phone settings and return.  [OK] [Not Now]\n";
            Assert.EndsWith("(empty list)\n" + alert, screens[1]);
            Assert.EndsWith("(empty list)\n", screens[2]);
            Assert.EndsWith(alert, screens[4]);
            Assert.EndsWith("  1. IG60-1111\n", screens[7]);
        }

        [Fact]
        public void ConnectingOpensWifiForANewGatewayAndStorageForAProvisionedOne()
        {
            Phone.Load("[{'name':'IG60-NEW','version':'v1'},{'name':'IG60-OLD','version':'v2','provisioned':true}]");

            // The unprovisioned v1 gateway's Connect page gives way to Wi-Fi Network. Back returns
            // to Connect, whose Next opens Wi-Fi again. Two more backs reach the finder, and the
            // provisioned gateway opens storage at screen 10.
            var screens = Phone.Run("wait 1", "select 1", "wait 1.5", "back", "tap Next", "back", "back", "wait 1", "select 2", "wait 1.5");

            Assert.StartsWith(" Connect\ntoolbar: [Next]\nRetrieving device status...\n(busy)\nIG60-NEW\n", screens[2]);
            Assert.StartsWith(" Wi-Fi Network\n", screens[3]);
            Assert.StartsWith(" Connect\ntoolbar: [Next]\nIG60-NEW\n", screens[4]);
            Assert.StartsWith(" Wi-Fi Network\n", screens[5]);
            Assert.StartsWith(" Manage Storage\n", screens[10]);
            Assert.Contains("Name\nIG60-OLD\n", screens[10]);
        }

        [Fact]
        public void AnUnreachableGatewayTimesOutBackToTheFinder()
        {
            Phone.Load("[{'name':'IG60-GONE','connectable':false}]");

            // The gateway does not accept the connection, and by 11 s the attempt has timed out.
            var screens = Phone.Run("wait 1", "select 1", "wait 11");

            Assert.Contains("Connecting to device...\n(busy)\nIG60-GONE\n", screens[2]);
            Assert.StartsWith(Finder, screens[3]);
            Assert.EndsWith("ALERT Error: Connection attempt timed out.  [Dismiss]\n", screens[3]);
        }

        [Fact]
        public void AConnectionLostWhileConnectingAlertsAndGoesBackToTheFinder()
        {
            var gateway = Phone.Load("[{'name':'IG60-1','version':'v1'}]").Single();

            // The cast gives the lambda a delegate type, so it can be passed as a params object.
            // It runs before the last wait, while the connection is still being made.
            var screens = Phone.Run("wait 1", "select 1", (System.Action)(() => CrossBluetoothLE.Current.Adapter.LoseConnection(gateway)), "wait 1");

            Assert.StartsWith(Finder, screens[3]);
            Assert.EndsWith("ALERT Error: Device disconnected unexpectedly.  [Dismiss]\n", screens[3]);
        }

        [Fact]
        public void WifiSelectionListsEachNetworkOnceStrongestFirstAndChecksTheChoice()
        {
            // Weak is listed twice, at strength 10 and 70. The expected list, strongest first,
            // puts Weak last, so its entry at 10 is the one kept. Attic is hidden and shows as
            // Hidden Network.
            Phone.Load("[{'name':'IG60-1','version':'laird-ig60-1.2.3','networks':[{'ssid':'Weak','strength':10,'psk':'x'},"
                + "{'ssid':'Attic','strength':50,'hidden':true},{'ssid':'Strong','strength':90},{'ssid':'Weak','strength':70},"
                + "{'ssid':'Barn','strength':30,'wep':true}]}]");

            // Barn (3) uses WEP and is refused, so Next finds no network chosen. Hidden Network
            // (2) opens with its SSID in entry 1. After back, switching gateway Wi-Fi off lets
            // Next go straight to the cloud page.
            var screens = Phone.Run("wait 1", "select 1", "wait 4.5", "select 3", "tap Dismiss", "tap Next", "tap Dismiss", "select 2", "back", "toggle 1", "tap Next");

            Assert.EndsWith("Device Version\nlaird-ig60-1.2.3\nEnable Gateway Wi-Fi\nswitch 1: on\n\n  1. Strong\n  2. Hidden Network\n  3. Barn\n  4. Weak\n", screens[3]);
            Assert.EndsWith("ALERT Error: This device doesn not support WEP network authentication.  [Dismiss]\n", screens[4]);
            Assert.EndsWith("ALERT Error: Please choose a network to continue.  [Dismiss]\n", screens[6]);
            Assert.Contains("SSID\nentry 1: Hidden Network\n", screens[8]);
            Assert.StartsWith(" Cloud Provisioning\n", screens[11]);
        }

        [Fact]
        public void AWrongWpaPasswordFailsAndTheRightOneOpensTheCloudPage()
        {
            Phone.Load("[{'name':'IG60-1','version':'v1','networks':[{'ssid':'Home','strength':60,'psk':'right-one'}]}]");

            // Entry 2 is the password. With none, an alert shows at screen 5; the wrong one fails
            // at 9, and the right one reaches the cloud page at 13.
            var screens = Phone.Run("wait 1", "select 1", "wait 4.5", "select 1", "tap Next", "tap Dismiss", "type 2 wrong-one", "tap Next",
                "wait 2", "tap Dismiss", "type 2 right-one", "tap Next", "wait 2");

            Assert.EndsWith("ALERT Error: Please enter a password  [Dismiss]\n", screens[5]);
            Assert.EndsWith("ALERT Error: Failed to connect to: Home, Error: Authentication failed  [Dismiss]\n", screens[9]);
            Assert.StartsWith(" Cloud Provisioning\n", screens[13]);
        }

        [Fact]
        public void NextOnANetworkAlreadyJoinedOpensTheCloudPageWithoutJoiningAgain()
        {
            var gateway = Phone.Load("[{'name':'IG60-1','version':'v1','networks':[{'ssid':'Home','strength':60,'psk':'right-one'}]}]").Single();

            var screens = Phone.Run("wait 1", "select 1", "wait 4.5", "select 1", "type 2 right-one", "tap Next", "wait 2", "back", "tap Next");

            // Tapping Next again after coming back from the cloud page sends no second connectAP.
            // Assert.Single counts only that value among the requests.
            Assert.Single(gateway.Requests, "connectAP");
            Assert.StartsWith(" Cloud Provisioning\n", screens[9]);
        }

        [Fact]
        public void AnEapNetworkJoinsWithThePickedMethodIdentityAndPassword()
        {
            Phone.Load("[{'name':'IG60-1','version':'v1','networks':[{'ssid':'Corp','strength':60,"
                + "'eap':{'method':'peap','phase2':'mschapv2','username':'jdoe','password':'pw1'}}]}]");

            var screens = Phone.Run("wait 1", "select 1", "wait 4.5", "select 1", "tap Next", "tap Dismiss", "pick 1 1", "type 2 jdoe", "type 3 pw1", "tap Next", "wait 2");

            Assert.EndsWith("ALERT Error: Please enter a username & password  [Dismiss]\n", screens[5]);
            // Picker index 1 is PEAP-MSCHAPV2, matching the order EAPType has in the message
            // tests.
            Assert.Contains("picker 1 EAP Type: PEAP-MSCHAPV2", screens[7]);
            Assert.StartsWith(" Cloud Provisioning\n", screens[11]);
        }

        [Fact]
        public void ProvisioningChecksTheCredentialsAndLeavesTheGatewayProvisioned()
        {
            Phone.Load("[{'name':'IG60-1','version':'v1','cloud':{'username':'admin','password':'good'}}]");

            // With gateway Wi-Fi off, the first Next opens the cloud page, where entries 2 and 3
            // are username and password. Empty ones alert at screen 6, and bad ones fail at 11.
            // Good ones return to the finder with a success alert at 15, and the gateway then
            // opens storage at 19.
            var screens = Phone.Run("wait 1", "select 1", "wait 1.5", "toggle 1", "tap Next", "tap Next", "tap Dismiss", "type 2 admin", "type 3 bad",
                "tap Next", "wait 1.5", "tap Dismiss", "type 3 good", "tap Next", "wait 3.5", "tap Dismiss", "wait 1", "select 1", "wait 1.5");

            Assert.EndsWith("ALERT Error: Please enter a username and password  [Dismiss]\n", screens[6]);
            Assert.EndsWith("ALERT Error: Incorrect username or password: Authentication failed  [Dismiss]\n", screens[11]);
            Assert.StartsWith(Finder, screens[15]);
            Assert.EndsWith("ALERT Success: Device Provisioned  [Dismiss]\n", screens[15]);
            Assert.StartsWith(" Manage Storage\n", screens[19]);
        }

        [Fact]
        public void TheCloudUrlIsRememberedAfterARestart()
        {
            // A fresh path with no file behind it, so the first run starts with no saved
            // properties. The second Run, a new App, must show the URL typed in the first.
            Application.PropertiesFile = Path.GetTempFileName();
            File.Delete(Application.PropertiesFile);
            Phone.Load("[{'name':'IG60-1','version':'v1'}]");

            Phone.Run("wait 1", "select 1", "wait 1.5", "toggle 1", "tap Next", "type 1 https://cloud.test/ig60/");
            var screens = Phone.Run("wait 1", "select 1", "wait 1.5", "toggle 1", "tap Next");

            Assert.Contains("URL\nentry 1: https://cloud.test/ig60/\n", screens[5]);
        }

        [Fact]
        public void StorageShowsTheSizesInMegabytesAndSwapsTheCard()
        {
            Phone.Load("[{'name':'IG60-1','version':'v2','provisioned':true,'storage':{'intBytesTotal':4000000000,'intBytesFree':1000000000,"
                + "'extBytesTotal':16000000000,'extBytesFree':6000000000,'card':true}}]");

            var screens = Phone.Run("wait 1", "select 1", "wait 3", "tap Swap Card", "wait 5", "wait 7");

            // Sizes are given in bytes and shown at a million bytes to the MB, so 4000000000 reads
            // 4000. After Swap Card and the waits, external free space reads 16000, the whole
            // card.
            Assert.Contains("Ext Storage Free (MB)\n6000\nExt Storage Total (MB)\n16000\nInt Storage Free (MB)\n1000\nInt Storage Total (MB)\n4000\n", screens[3]);
            Assert.StartsWith(" Manage Storage\nWaiting for storage info update...\n", screens[5]);
            Assert.Contains("Ext Storage Free (MB)\n16000\n", screens[6]);
        }

        [Fact]
        public void AfterALostConnectionTheAppConnectsAgainAndAsksTheGatewayAgain()
        {
            var gateway = Phone.Load("[{'name':'IG60-1','version':'v1'}]").Single();

            Phone.Run("wait 1", "select 1", "wait 4.5", (System.Action)(() => CrossBluetoothLE.Current.Adapter.LoseConnection(gateway)), "wait 4");

            // After the drop, only getDeviceId and getAccessPoints are asked again; getDeviceCaps
            // is sent once.
            Assert.Equal(new[] { "getDeviceCaps", "getDeviceId", "getAccessPoints", "getDeviceId", "getAccessPoints" }, gateway.Requests);
        }

        [Fact]
        public void WifiSelectionHearsALostConnectionOnceHoweverOftenItAppeared()
        {
            var gateway = Phone.Load("[{'name':'IG60-1','networks':[{'ssid':'Attic','strength':50,'psk':'x'},{'ssid':'Barn','strength':30,'psk':'y'}]}]").Single();
            var retries = 0;

            // The network list is left and reached again twice, so the page has appeared three
            // times. The handler counts Status changes on its view model while the link drops, and
            // just one is expected.
            Phone.Run("wait 1", "select 1", "wait 4.5", "select 1", "back", "select 2", "back", (System.Action)(() =>
            {
                var page = ((NavigationPage)((MasterDetailPage)Application.Current.MainPage).Detail).CurrentPage;
                ((System.ComponentModel.INotifyPropertyChanged)page.BindingContext).PropertyChanged += (sender, e) => retries += e.PropertyName == "Status" ? 1 : 0;
                CrossBluetoothLE.Current.Adapter.LoseConnection(gateway);
            }), "wait 1");

            Assert.Equal(1, retries);
        }
    }
}
