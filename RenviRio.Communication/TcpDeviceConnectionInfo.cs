/*
 * Holds one TCP device's address, port and timeout; the timeout defaults to six seconds.
 */
using System;

namespace RenviRio.Communication
{
    public class TcpDeviceConnectionInfo
    {
        public static readonly TimeSpan DEFAULT_TIMEOUT = TimeSpan.FromSeconds(6);

        public string Address { get; set; }
        public ushort Port { get; set; }
        public TimeSpan Timeout { get; set; } = DEFAULT_TIMEOUT;
    }
}
