/*
 * Holds a device's TCP address, port and timeout; the timeout starts at five seconds.
 */
namespace RenviRio.Communication.Wifi
{
    using System;

    public class TcpDeviceConnectionInfo
    {
        public string Address { get; set; }
        public ushort Port { get; set; }
        /// <summary>
        /// Static fields are set before any instance exists, so this default is never zero.
        /// </summary>
        public TimeSpan Timeout { get; set; } = DEFAULT_TIMEOUT;
        public static readonly TimeSpan DEFAULT_TIMEOUT = TimeSpan.FromSeconds(5);
    }
}
