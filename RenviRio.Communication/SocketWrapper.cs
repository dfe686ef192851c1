/*
 * Wraps a System.Net.Sockets.Socket behind ISocket. The socket is created only inside ConnectIP or
 * ConnectAnyIP and discarded by Close. ConnectIP binds to a local address sharing the target's
 * prefix, starts an asynchronous connect, and blocks up to two seconds on TimeoutObject.
 * CallBackMethod signals that wait after recording the outcome in IsConnectionSuccessful. A
 * non-null _socket marks an active attempt, so connect calls return early until Close clears it.
 * Send and Receive turn socket and disposal errors into a Close plus a return of 0, so callers
 * detect failure through zero counts and Connected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common.Logging;
using Common.Tools;

namespace RenviRio.Communication
{
    public class SocketWrapper : ISocket
    {
        /// <summary>
        /// The connect outcome and its wait handle belong to this wrapper, so wrappers connecting
        /// at once do not see each other's signal or result.
        /// </summary>
        protected bool IsConnectionSuccessful;
        /// <summary>
        /// Written only when completing a connect throws; it keeps the most recent such exception.
        /// </summary>
        private Exception socketexception;
        /// <summary>
        /// A ManualResetEvent stays signalled until reset, so each connect attempt resets it before
        /// CallBackMethod can set it again.
        /// </summary>
        protected ManualResetEvent TimeoutObject = new ManualResetEvent(false);

        /// <summary>
        /// Null whenever no attempt is active; the connect methods test it as their in-progress
        /// guard.
        /// </summary>
        protected Socket _socket;
        protected readonly AddressFamily _addressFamily;
        protected readonly SocketType _socketType;
        protected readonly ProtocolType _protocolType;
        private readonly ILog _logger;

        /// <summary>
        /// Only stores socket parameters and does not create a socket. logProvider is dereferenced
        /// at once, so it must not be null.
        /// </summary>
        public SocketWrapper(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<SocketWrapper>();
            _addressFamily = addressFamily;
            _socketType = socketType;
            _protocolType = protocolType;
        }

        /// <summary>
        /// These report false or 0 while no socket exists rather than throwing.
        /// </summary>
        public bool Connected => _socket?.Connected ?? false;
        public int Available => _socket?.Available ?? 0;
        public bool IsBound => _socket?.IsBound ?? false;



        public virtual void ConnectIP(string address, ushort port)
        {
            IPAddress[] ip = null;
            var i = 0;
            var found = false;

            var sub = address.Substring(0, address.LastIndexOf('.')) + ".";

            // Once a socket exists, even after a successful connect, a call does nothing; Close
            // must run before reconnecting.
            if (_socket != null)
            {
                _logger.Trace("Socket Connect already in progress");
                return;
            }

            // Clears a signal left by an earlier attempt, otherwise the wait below could return at
            // once with a stale outcome.
            TimeoutObject.Reset();

            _socket = new Socket(_addressFamily, _socketType, _protocolType);
            // Disables Nagle's algorithm so small writes go out without coalescing delay.
            _socket.NoDelay = true;

            ip = Dns.GetHostAddresses(Dns.GetHostName()); // Get local addresses

            while (!found && i < ip.Length)
            {
                if (ip[i].ToString().StartsWith(sub))
                {
                    _socket.Bind(new IPEndPoint(ip[i], 0));
                    found = true;
                }
                i++;
            }

            // The method reports nothing here; callers learn the outcome from Connected.
            if (!found)
            {
                Close();
                _logger.Trace("IP Endpoint not found");
                return;
            }

            _logger.TraceFormat("Establishing Connection to {0}", address);

            // Passing the socket as async state lets CallBackMethod tell this attempt's callback
            // from a stale one.
            _socket.BeginConnect(IPAddress.Parse(address), port, CallBackMethod, _socket);

            // On a signal the outcome flag decides. On timeout, Close nulls _socket, so a later
            // callback fails the state check.
            if (TimeoutObject.WaitOne(2000, false))
            {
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
                Close();
                _logger.Trace("Socket TimeOut");
            }
        }

        /// <summary>
        /// Safe to call repeatedly. It always clears the success flag, even when no socket
        /// exists.
        /// </summary>
        public void Close()
        {
            _logger.Trace("Closing Socket");
            IsConnectionSuccessful = false;
            if (_socket == null)
            {
                return;
            }
            _socket?.Close();
            _socket = null;
            _logger.Trace("Socket Closed");
        }

        /// <summary>
        /// Returns bytes sent, or 0 with no socket or after a socket or disposal error. In that
        /// case the wrapper closes itself, so Connected reads false and ConnectIP may run again.
        /// Other exceptions propagate.
        /// </summary>
        public int Send(byte[] buffer, int size)
        {
            try
            {
                return _socket?.Send(buffer, size, SocketFlags.None) ?? 0;
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                _logger.WarnFormat("Socket Send SocketException {0}", ex.Message);
                Close();
                return 0;
            }
        }

        /// <summary>
        /// Uses the same error handling as Send. A return of 0 can also come from the peer closing
        /// the connection, so the count alone does not separate that from an error.
        /// </summary>
        public int Receive(byte[] buffer, int size)
        {
            try
            {
                return _socket?.Receive(buffer, size, SocketFlags.None) ?? 0;
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                _logger.WarnFormat("Socket Receive SocketException {0}", ex.Message);
                Close();
                return 0;
            }
        }

        /// <summary>
        /// Does nothing while no socket exists.
        /// </summary>
        public void Bind(IPEndPoint localEP)
        {
            _socket?.Bind(localEP);
        }

        /// <summary>
        /// UDP only: binds a new socket to all local interfaces on the port without contacting any
        /// remote host. It returns early while a socket exists, like ConnectIP.
        /// </summary>
        public void ConnectAnyIP(ushort port)
        {
            if (_protocolType != ProtocolType.Udp)
            {
                _logger.Trace("Connect any ip only valid on UDP");
                return;
            }

            if (_socket != null)
            {
                _logger.Trace("Socket Connect already in progress");
                return;
            }

            TimeoutObject.Reset();

            _socket = new Socket(_addressFamily, _socketType, _protocolType);

            _logger.TraceFormat("Establishing Connection to {0}", "Any");

            _socket.Bind(new IPEndPoint(IPAddress.Any, port));
        }

        /// <summary>
        /// Independent of socket state. It is false for null or empty text, otherwise it follows
        /// IPAddress.TryParse, which also accepts IPv6 text.
        /// </summary>
        public bool CheckIPValid(string strIP)
        {
            IPAddress address = null;

            return !string.IsNullOrEmpty(strIP) && IPAddress.TryParse(strIP, out address);
        }

        /// <summary>
        /// Returns null unless connected, otherwise 4 bytes for an IPv4 local endpoint or 16 for
        /// IPv6.
        /// </summary>
        public byte[] GetLocalIpBytes()
        {
            byte[] ip = null;

            if (_socket?.Connected == true)
            {
                ip = (_socket.LocalEndPoint as IPEndPoint).Address.GetAddressBytes();
            }

            return ip;
        }

        /// <summary>
        /// Runs on a thread-pool thread and always signals the waiter, even when EndConnect throws,
        /// so that ConnectIP is never left hanging until the timeout. A late callback of an earlier
        /// connect, whose socket was closed on its timeout, is ignored.
        /// </summary>
        protected void CallBackMethod(IAsyncResult asyncresult)
        {
            if (asyncresult.AsyncState != _socket)
            {
                return;
            }
            try
            {
                IsConnectionSuccessful = false;
                // Success needs the socket to report Connected; if EndConnect then throws, the
                // catch records failure.
                if (asyncresult.AsyncState is Socket socket && socket.Connected)
                {
                    socket.EndConnect(asyncresult);
                    IsConnectionSuccessful = true;
                }
                else
                {
                    IsConnectionSuccessful = false;
                }
            }
            catch (Exception ex)
            {
                IsConnectionSuccessful = false;
                socketexception = ex;
            }
            finally
            {
                TimeoutObject.Set();
            }
        }

        /// <summary>
        /// Unlike Close, this leaves _socket and the success flag as they were.
        /// </summary>
        public void Dispose()
        {
            _socket?.Dispose();
        }
    }
}
