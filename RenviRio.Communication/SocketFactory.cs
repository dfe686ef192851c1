using System;
using System.Net.Sockets;
using Common.Logging;
using RenviRio.Communication;
using Common.Tools;

namespace RenviRio.Communication {
    /// <summary>
    /// This class can produce an implementation of any ISocket platform passed to the constructor
    /// </summary>
    public class SocketFactory : ISocketFactory {
        /// <summary>
        /// The platform type is fixed at construction and picks which wrapper the factory returns.
        /// </summary>
        public PlatformSocketType PlatformSocketType { get; }

        public SocketFactory(PlatformSocketType platformSocketType) {
			PlatformSocketType = platformSocketType;
		}

        /// <summary>
        /// This function will pull the platform variable from the parent class and return an instance of the TCP
        /// connection class based on the platform.
        /// </summary>
        /// <returns>Instance of the Tcp based System.Net.Sockets.Socket object.</returns>
        public ISocket GetTcpSocket(ILogProvider logProvider) {
            switch (PlatformSocketType) {
                case PlatformSocketType.Console:
                    // Console gets the base wrapper. Mobile and Linux get MobileSocketWrapper,
                    // whose connect waits 2 seconds.
                    return new SocketWrapper(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logProvider);
                case PlatformSocketType.Mobile:
                    return new MobileSocketWrapper(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logProvider);
                case PlatformSocketType.Linux:
                    return new MobileSocketWrapper(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, logProvider);
                // Any unlisted enum value throws rather than falling back to a default wrapper.
                default:
                    throw new ArgumentException(string.Format(@"Unexpected {0} : {1}", "PlatformSocketType", PlatformSocketType));
            }
        }

        /// <summary>
        /// This function will pull the platform variable from the parent class and return an instance of the UDP
        /// connection class based on the platform.
        /// </summary>
        /// <returns>Instance of the Udp based System.Net.Sockets.Socket object.</returns>
        public ISocket GetUdpSocket(ILogProvider logProvider) {
            // The UDP mapping is the same per platform as the TCP one. Only the socket type and
            // protocol differ.
            switch (PlatformSocketType) {
                case PlatformSocketType.Console:
                    return new SocketWrapper(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp, logProvider);
                case PlatformSocketType.Mobile:
                    return new MobileSocketWrapper(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp, logProvider);
                case PlatformSocketType.Linux:
                    return new MobileSocketWrapper(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp, logProvider);
                default:
                    throw new ArgumentException(string.Format(@"Unexpected {0} : {1}", "PlatformSocketType", PlatformSocketType));
            }
        }
    }
}
