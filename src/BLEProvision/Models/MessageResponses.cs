/*
 * Classes shaped like the gateway's JSON replies: lowercase property names match the reply keys.
 * Each reply class adds only the shape of its data field to the shared envelope of version, id,
 * type and status. Status follows StatusCodes, where 1 marks an interim reply and 0 success.
 */
using System.Collections.Generic;

namespace BLEProvision.Models
{
    public class MessageResponseBase
    {
        public int version { get; set; }
        public int id { get; set; }
        public string type { get; set; }
        public int status { get; set; }
    }

    public class MessageResponseGetCaps : MessageResponseBase
    {
        public Data data { get; set; }

        public class Data
        {
            public bool isProvisioned { get; set; }
            public int deviceCaps { get; set; }
        }
    }

    public class MessageReponseGetDeviceId : MessageResponseBase
    {
        public Data data { get; set; }

        public class Data
        {
            public string deviceId { get; set; }
            public string name { get; set; }
            public string version { get; set; }
        }
    }

    public class MessageResponseGetAccessPoints : MessageResponseBase
    {
        /// <summary>
        /// Access points come as a list directly in data; with Newtonsoft's default
        /// case-insensitive matching, keys such as ssid bind to WifiNetwork's Ssid.
        /// </summary>
        public List<WifiNetwork> data { get; set; }
    }

    public class MessageResponseGetStorageInfo : MessageResponseBase
    {
        public Data data { get; set; }

        public class Data
        {
            public long intBytesTotal { get; set; }
            public long intBytesFree { get; set; }
            public long extBytesTotal { get; set; }
            public long extBytesFree { get; set; }
            public bool canSwap { get; set; }
        }
    }

    public class MessageResponseStorageSwap : MessageResponseBase
    {
        public Data data { get; set; }

        public class Data
        {
            public string state { get; set; }
        }
    }

    public class MessageResponseProvision : MessageResponseBase
    {
        public Data data { get; set; }

        public class Data
        {
            public string operation { get; set; }
        }
    }
}
