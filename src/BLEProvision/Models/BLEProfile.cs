/*
 * Holds the UUIDs of the provisioning service and its RX and TX characteristics.
 */
using System;

namespace BLEProvision.Models
{
    public static class BLEProfile
    {
        public static readonly Guid SERVICE = new Guid("b8d00000-6329-ef96-8a4d-55b376d8b25a");
        public static readonly Guid RX = new Guid("b8d00002-6329-ef96-8a4d-55b376d8b25a");
        public static readonly Guid TX = new Guid("b8d00003-6329-ef96-8a4d-55b376d8b25a");
    }
}
