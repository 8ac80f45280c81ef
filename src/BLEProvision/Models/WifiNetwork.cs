/*
 * One access point as the gateway reports it: name, signal strength and offered security modes.
 */
namespace BLEProvision.Models
{
    public class WifiNetwork
    {
        public string Ssid { get; set; }
        public int Strength { get; set; }
        public bool Wep { get; set; }
        public bool Psk { get; set; }
        public bool Eap { get; set; }
        public bool Connected { get; set; }
    }
}
