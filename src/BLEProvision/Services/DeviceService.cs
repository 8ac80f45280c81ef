/*
 * Holds a selected device and network as shared static state.
 */
using BLEProvision.Models;

namespace BLEProvision.Services
{
    public static class DeviceService
    {
        public static LoraDevice Device { get; set; }
        public static WifiNetwork Network { get; set; }
    }
}
