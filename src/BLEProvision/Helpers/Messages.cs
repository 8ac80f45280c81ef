/*
 * Builds the UTF-8 JSON requests sent to the gateway and finds complete objects in received text.
 * Every request passes through NewRequest, which wraps the payload with version 1, its type and an
 * id from a counter shared by all requests. NewRequest leaves out null fields.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using BLEProvision.Models;

namespace BLEProvision.Helpers
{
    internal static class Messages
    {
        /// <summary>
        /// Both tables are indexed by the EAPType value, so the enum's order must match theirs; the
        /// first two entries both give peap and differ only in phase2.
        /// </summary>
        private static readonly string[] EapMethods = { "peap", "peap", "fast", "leap", "tls" };
        private static readonly string[] EapPhase2 = { "gtc", "mschapv2", null, null, null };
        /// <summary>
        /// Incremented before use, so the first request has id 1 and each later one the next
        /// number.
        /// </summary>
        private static int _id;

        public static byte[] NewBaseRequest(string type)
        {
            return NewRequest(type, null);
        }

        public static byte[] NewConnectAPOpenRequest(bool disableIPv6, string ssid)
        {
            return NewRequest("connectAP", new { ssid, disableIPv6 });
        }

        public static byte[] NewConnectAPWPARequest(bool disableIPv6, string ssid, string psk)
        {
            return NewRequest("connectAP", new { ssid, disableIPv6, psk });
        }

        public static byte[] NewConnectAPPEAPRequest(EAPType eapType, bool disableIPv6, string ssid, string identity, string password)
        {
            // A null phase2 is dropped by NullValueHandling.Ignore, so fast, leap and tls send no
            // phase2 key.
            var eap = new { method = EapMethods[(int)eapType], phase2 = EapPhase2[(int)eapType], identity, password };
            return NewRequest("connectAP", new { ssid, disableIPv6, eap });
        }

        public static byte[] NewProvisionUrlRequest(string url, string username, string password)
        {
            return NewRequest("provisionURL", new { url, username, password });
        }

        public static int BracketsCountOpen(string s)
        {
            return s.Count(c => c == '{');
        }

        public static int BracketsCountClose(string s)
        {
            return s.Count(c => c == '}');
        }

        public static int BracketsCountTotal(string s)
        {
            return BracketsCountOpen(s) - BracketsCountClose(s);
        }

        public static string GetParsableString(string s)
        {
            // Returns the text from the first '{' through the brace that closes it, counting
            // depth: for x{"a":{}}y that gives {"a":{}}. With no '{', or no closing brace, it
            // returns an empty string; braces inside JSON strings are counted too.
            int start = s.IndexOf('{');
            int depth = 0;
            for (int i = start; start >= 0 && i < s.Length; i++)
            {
                if (s[i] == '{')
                {
                    depth++;
                }
                else if (s[i] == '}' && --depth == 0)
                {
                    return s.Substring(start, i - start + 1);
                }
            }
            return "";
        }

        private static byte[] NewRequest(string type, object data)
        {
            var request = new { version = 1, id = ++_id, type, data };
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request, settings));
        }
    }
}
