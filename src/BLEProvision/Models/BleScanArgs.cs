/*
 * An empty payload sent with scan and connection notices.
 */
using System;

namespace BLEProvision.Models
{
    public class BleScanArgs : EventArgs
    {
    }
}
