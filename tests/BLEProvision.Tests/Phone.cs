using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IG60;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xunit;

// The app's state is static, as on a phone: one app at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLEProvision.Tests
{
    // Plays the platform project as the example does: gateways in range, Bluetooth on, location granted.
    internal static class Phone
    {
        public static List<Gateway> Load(string gateways)
        {
            // Each call writes a fresh temp file, so one test never reads another's gateways.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, gateways);
            CrossBluetoothLE.Current.State = BluetoothState.On;
            CrossPermissions.Current.Answer = PermissionStatus.Granted;
            return Gateway.Load(file);
        }

        // Runs the app on the console renderer; a step is a command line, or an action of the world outside
        // the phone. Returns the screens printed, the first one at start.
        public static string[] Run(params object[] steps)
        {
            var output = new StringWriter();
            ConsolePlatform.Run(() => new App(), new Script(steps), output);
            // Screens are separated by a newline and a row of equals signs. Empty pieces are
            // dropped.
            return output.ToString().Split(new[] { "\n====================" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private class Script : TextReader
        {
            private readonly Queue<object> _steps;

            public Script(object[] steps)
            {
                _steps = new Queue<object>(steps);
            }

            public override string ReadLine()
            {
                // Actions at the head of the queue run before the next command line is handed out,
                // so the outside world changes between screens.
                while (_steps.Count > 0 && _steps.Peek() is Action action)
                {
                    _steps.Dequeue();
                    action();
                }
                // Null ends the input once the steps run out. A step that is neither an Action nor
                // a string throws here.
                return _steps.Count > 0 ? (string)_steps.Dequeue() : null;
            }
        }
    }
}
