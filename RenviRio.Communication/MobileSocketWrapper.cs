using Common.Logging;
using RenviRio.Communication;
using Common.Tools;
using System.Net.Sockets;
using System.Net;

namespace RenviRio.Communication {
 /// <summary>
	/// A wrapper for Socket to enable mocking. Also contains some methods for ease of use. 
	/// <see cref="System.Net.Sockets.Socket"/>
	/// </summary>
	public class MobileSocketWrapper : SocketWrapper {

        /// <summary>
        /// Common logging available in all LT3000 context.
        /// </summary>
        private readonly ILog _logger;

		/// <summary>
		/// Constructs a MobileSocket object as a wrapper around the System.Net.Sockets.Socket class.
		/// </summary>
		/// <param name="addressFamily"></param>
		/// <param name="socketType"></param>
		/// <param name="protocolType"></param>
		/// <param name="logProvider"></param>
		public MobileSocketWrapper(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, ILogProvider logProvider) 
                    : base(addressFamily, socketType, protocolType, logProvider) 
                {
                    // The base class is given the provider too. This logger is kept for the
                    // connect-path messages in this class.
                    _logger = logProvider.GetLogger<MobileSocketWrapper>();
                }

		/// <summary>
		/// Attempts a Socket connection based on a passed in string address and a port number.
		/// </summary>
		/// <param name="address">address to be passed as IP address, can be "127.0.0.1"</param>
		/// <param name="port">The port number to attempt the connection with.</param>
		public override void ConnectIP(string address, ushort port) {
			// A second call while a socket exists is ignored, so Close must clear _socket before a
			// reconnect can happen.
			if (_socket != null)
            {
					  _logger.Trace("Socket Connect already in progress");
            return;
            }
			
            // The wait handle is reset before BeginConnect, so that a signal from an earlier
            // attempt cannot end this wait early.
            TimeoutObject.Reset();
			_socket = new System.Net.Sockets.Socket(_addressFamily, _socketType, _protocolType);
			// NoDelay turns off Nagle batching, so small packets go out immediately.
			_socket.NoDelay = true;
			_logger.TraceFormat("Establishing Connection to {0}", address);
            // connect using a timeout (2 seconds)
			try {
				// IPAddress.Parse throws FormatException on bad text; like a socket failure it
				// ends with the socket closed below, so a later call can connect again.
				_socket.BeginConnect(IPAddress.Parse(address), port, CallBackMethod, _socket);
			}
			catch (System.Exception ex) when (ex is SocketException || ex is System.FormatException) {
				// Even after a synchronous failure the method still waits up to 2000 ms for the
				// signal below.
				_logger.Warn("Socket failed to open", ex);
			}

			// Wait for the signal to timeout or timeout occurs:
            if (TimeoutObject.WaitOne(2000, false))
            {
                // If the connection failed, the socket will throw an exception
                if (IsConnectionSuccessful)
                {
                    _logger.Trace("ConnectionSuccessful");
                }
                else
                {
                    Close();
                    _logger.Trace("Connection Unsuccessful");
                }
            }
			else
            {
                // otherwise the request timed out.
                // abort the connection attempt
                Close();
                _logger.Trace("Socket TimeOut");
            }
		}

    }
}
