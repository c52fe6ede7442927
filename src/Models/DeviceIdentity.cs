/*
 * Holds an enrolled device's serial number, API key, backend URL and UTC creation time.
 */
using System;

namespace ZalreFen.Models
{
    public sealed class DeviceIdentity
    {
        public string SerialNumber { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public DateTime CreatedAtUtc { get; set; }
    }
}
