// Stand-in for an IG60 gateway in BLE configuration mode (a device; none is here), and for any other BLE
// device in range. Gateway.Load reads the devices in range from a JSON file (gateways.json) into the
// Plugin.BLE stand-in's adapter. A gateway exposes the provisioning service: it reads requests written to
// RX until a whole JSON object has come and answers on TX, in chunks of at most 20 bytes, computing each
// answer from its state and the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;

namespace IG60
{
    public class Gateway : IDevice
    {
        // The same UUIDs as BLEProvision.Models.BLEProfile.
        public static readonly Guid ProvisioningService = new Guid("b8d00000-6329-ef96-8a4d-55b376d8b25a");
        public static readonly Guid RX = new Guid("b8d00002-6329-ef96-8a4d-55b376d8b25a");
        public static readonly Guid TX = new Guid("b8d00003-6329-ef96-8a4d-55b376d8b25a");
        private const int Pause = 700;

        private readonly Characteristic _rx;
        private readonly Characteristic _tx;
        private string _request = "";

        public Gateway()
        {
            _rx = new Characteristic(RX, this);
            _tx = new Characteristic(TX, this);
        }

        public string Name { get; set; }
        public string DeviceId { get; set; }
        public string Version { get; set; }
        public bool IsGateway { get; set; } = true;
        public bool Provisioned { get; set; }
        public bool Connectable { get; set; } = true;
        public Credentials Cloud { get; set; } = new Credentials();
        public List<Network> Networks { get; set; } = new List<Network>();
        public StorageInfo Storage { get; set; } = new StorageInfo();
        public List<string> Requests { get; } = new List<string>();

        public Guid Id { get; } = Guid.NewGuid();
        public DeviceState State { get; private set; }

        public static List<Gateway> Load(string path)
        {
            var devices = JsonConvert.DeserializeObject<List<Gateway>>(File.ReadAllText(path));
            CrossBluetoothLE.Current.Adapter.DevicesInRange.Clear();
            CrossBluetoothLE.Current.Adapter.DevicesInRange.AddRange(devices);
            return devices;
        }

        public bool Advertises(Guid serviceId)
        {
            return IsGateway && serviceId == ProvisioningService;
        }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult<IService>(Advertises(id) ? new Service(id, _rx, _tx) : null);
        }

        internal async Task Connect(CancellationToken cancellationToken)
        {
            State = DeviceState.Connecting;
            await Task.Delay(Connectable ? 300 : Timeout.Infinite, cancellationToken);
            State = DeviceState.Connected;
        }

        internal void Disconnect()
        {
            State = DeviceState.Disconnected;
            _tx.Notifying = false;
            _request = "";
        }

        private void Receive(byte[] data)
        {
            _request += Encoding.UTF8.GetString(data);
            if (_request.Count(c => c == '{') > _request.Count(c => c == '}'))
            {
                return;
            }
            var request = JObject.Parse(_request);
            _request = "";
            Requests.Add((string)request["type"]);
            Answer(request);
        }

        private async void Answer(JObject request)
        {
            foreach (var answer in Answers((string)request["type"], request["data"] as JObject))
            {
                await Task.Delay(Pause);
                var reply = new JObject { ["version"] = 1, ["id"] = request["id"], ["type"] = request["type"], ["status"] = answer.Item1 };
                if (answer.Item2 != null)
                {
                    reply["data"] = JToken.FromObject(answer.Item2);
                }
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                for (int i = 0; i < bytes.Length; i += 20)
                {
                    var chunk = bytes.Skip(i).Take(20).ToArray();
                    Device.BeginInvokeOnMainThread(() => _tx.Notify(chunk));
                }
            }
        }

        private IEnumerable<Tuple<int, object>> Answers(string type, JObject data)
        {
            switch (type)
            {
                case "getDeviceId":
                    yield return Reply(0, new { deviceId = DeviceId, name = Name, version = Version });
                    break;
                case "getDeviceCaps":
                    yield return Reply(0, new { isProvisioned = Provisioned, deviceCaps = 0 });
                    break;
                case "getAccessPoints":
                    yield return Reply(1);
                    yield return Reply(1, Networks.Select(n => new { ssid = n.Hidden ? "" : n.Ssid, strength = n.Strength, wep = n.Wep, psk = n.Psk != null, eap = n.Eap != null }));
                    yield return Reply(0);
                    break;
                case "connectAP":
                    var network = Networks.FirstOrDefault(n => n.Ssid == (string)data?["ssid"]);
                    if (Provisioned || data == null || (network != null && network.Wep))
                    {
                        yield return Reply(-1);
                        break;
                    }
                    yield return Reply(1);
                    yield return Reply(network == null ? -5 : network.Accepts(data) ? 0 : -3);
                    break;
                case "provisionURL":
                    if (Provisioned || data == null)
                    {
                        yield return Reply(-1);
                        break;
                    }
                    if ((string)data["username"] != Cloud.Username || (string)data["password"] != Cloud.Password)
                    {
                        yield return Reply(-3);
                        break;
                    }
                    foreach (var operation in new[] { "connect", "download", "apply" })
                    {
                        yield return Reply(1, new { operation });
                    }
                    Provisioned = true;
                    yield return Reply(0);
                    break;
                case "getStorageInfo":
                    yield return Reply(0, new
                    {
                        intBytesTotal = Storage.IntBytesTotal,
                        intBytesFree = Storage.IntBytesFree,
                        extBytesTotal = Storage.Card ? Storage.ExtBytesTotal : 0,
                        extBytesFree = Storage.Card ? Storage.ExtBytesFree : 0,
                        canSwap = Storage.Card
                    });
                    break;
                case "extStorageSwap":
                    foreach (var state in new[] { "ejecting", "stopped", "inserting", "formatting" })
                    {
                        yield return Reply(1, new { state });
                    }
                    Storage.ExtBytesFree = Storage.ExtBytesTotal;
                    yield return Reply(0);
                    break;
                default:
                    yield return Reply(-1);
                    break;
            }
        }

        private static Tuple<int, object> Reply(int status, object data = null)
        {
            return Tuple.Create(status, data);
        }

        public class Credentials
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        public class Eap : Credentials
        {
            public string Method { get; set; }
            public string Phase2 { get; set; }
        }

        public class Network
        {
            public string Ssid { get; set; }
            public int Strength { get; set; }
            public bool Hidden { get; set; }
            public bool Wep { get; set; }
            public string Psk { get; set; }
            public Eap Eap { get; set; }

            public bool Accepts(JObject data)
            {
                var eap = data["eap"] as JObject;
                if (Eap != null)
                {
                    return eap != null && (string)eap["identity"] == Eap.Username && (string)eap["password"] == Eap.Password
                        && (Eap.Method == null || (string)eap["method"] == Eap.Method) && (Eap.Phase2 == null || (string)eap["phase2"] == Eap.Phase2);
                }
                return Psk == null || (string)data["psk"] == Psk;
            }
        }

        public class StorageInfo
        {
            public long IntBytesTotal { get; set; }
            public long IntBytesFree { get; set; }
            public long ExtBytesTotal { get; set; }
            public long ExtBytesFree { get; set; }
            public bool Card { get; set; }
        }

        private class Service : IService
        {
            private readonly Characteristic[] _characteristics;

            public Service(Guid id, params Characteristic[] characteristics)
            {
                Id = id;
                _characteristics = characteristics;
            }

            public Guid Id { get; }

            public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
            {
                return Task.FromResult<ICharacteristic>(_characteristics.FirstOrDefault(c => c.Id == id));
            }
        }

        private class Characteristic : ICharacteristic
        {
            private readonly Gateway _gateway;

            public Characteristic(Guid id, Gateway gateway)
            {
                Id = id;
                _gateway = gateway;
            }

            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

            public Guid Id { get; }
            public byte[] Value { get; private set; }
            /// <summary>
            /// Before the first notification Value is null and this throws; Plugin.BLE gives an
            /// empty string instead.
            /// </summary>
            public string StringValue => Encoding.UTF8.GetString(Value);
            public CharacteristicWriteType WriteType { get; set; }
            internal bool Notifying { get; set; }

            /// <summary>
            /// RX and TX both accept writes here, and every write goes straight to the gateway's
            /// request buffer and returns true whatever WriteType says; Plugin.BLE throws
            /// InvalidOperationException for a characteristic that cannot be written.
            /// </summary>
            public Task<bool> WriteAsync(byte[] data)
            {
                _gateway.Receive(data);
                return Task.FromResult(true);
            }

            /// <summary>
            /// Starts without any check; Plugin.BLE throws when the characteristic supports no
            /// updates.
            /// </summary>
            public Task StartUpdatesAsync()
            {
                Notifying = true;
                return Task.CompletedTask;
            }

            public Task StopUpdatesAsync()
            {
                Notifying = false;
                return Task.CompletedTask;
            }

            internal void Notify(byte[] chunk)
            {
                if (Notifying)
                {
                    Value = chunk;
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                }
            }
        }
    }
}
