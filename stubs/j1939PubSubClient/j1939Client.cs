// Stand-in for the j1939PubSubClient library (the client of a J1939 publish/subscribe bus; no registry serves it): the bus client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using j1939PubSubClient.Common;

namespace j1939PubSubClient
{
    /// <summary>
    /// Connects to the J1939 bus over TCP and publishes and receives J1939 messages (frames: <see cref="J1939BusFrame"/>).
    /// Connection strings have the form <c>tcp://HOST:PORT</c>, HOST an IPv4 address or a host name, for example
    /// <c>tcp://127.0.0.1:2900</c> (the port the device simulator serves by default). The transmit string names where
    /// messages are published, the subscribe string where they are received from; when both name the same endpoint one
    /// connection does both. Connect tries once at once and, while the bus is not up or after it went away, the
    /// background poll tries again every reconnect period, so the caller never waits for the bus. Only messages whose PGN
    /// was given to <see cref="SubscribeToPGNs"/> are raised, on the poll's thread.
    /// </summary>
    public class j1939Client : Ij1939Client, IDisposable
    {
        private const int ConnectTimeoutMs = 2000;

        private readonly ILog _logger;
        private readonly IBackgroundPoll _poller;
        private readonly string _clientId;
        private readonly TimeSpan _reconnectPeriod;
        private readonly HashSet<uint> _subscribedPgns = new HashSet<uint>();
        private readonly object _txLock = new object();
        private IPEndPoint _txEndPoint;
        private IPEndPoint _subEndPoint;
        private volatile Socket _txSocket;
        private Socket _subSocket;
        private volatile bool _broken;
        private bool _disposed;
        private DateTime _nextAttempt = DateTime.MinValue;
        private byte[] _rxBuffer = new byte[8192];
        private int _rxCount;

        /// <summary>
        /// Raised for each received message whose PGN is subscribed.
        /// </summary>
        public event EventHandler<J1939Message> J1939MessageReceived;

        /// <param name="logProvider">Logger provider</param>
        /// <param name="pollFactory">Supplies the background poll that receives and reconnects</param>
        /// <param name="clientName">Names this client on the bus and its poll thread</param>
        /// <param name="reconnectPeriodSeconds">Wait between connection attempts while the bus is not reachable</param>
        /// <param name="pollPeriodMs">Period of the receive poll in milliseconds</param>
        public j1939Client(ILogProvider logProvider, IBackgroundPollFactory pollFactory, string clientName, uint reconnectPeriodSeconds, int pollPeriodMs)
        {
            _logger = logProvider.GetLogger<j1939Client>();
            _clientId = (clientName ?? "j1939Client") + "/" + Guid.NewGuid().ToString("N");
            _reconnectPeriod = TimeSpan.FromSeconds(reconnectPeriodSeconds);
            _poller = pollFactory.GetNewBackgroundPoll(pollPeriodMs, clientName);
            _poller.PollMethod = Poll;
        }

        /// <summary>
        /// Names the bus and starts connecting to it; returns at once whether or not the bus is up.
        /// </summary>
        public void Connect(string txConnection, string subConnection)
        {
            _txEndPoint = ParseConnectionString(txConnection);
            _subEndPoint = ParseConnectionString(subConnection);
            TryConnect();
            _poller.StartPolling();
        }

        /// <summary>
        /// Adds PGNs to those delivered by <see cref="J1939MessageReceived"/>.
        /// </summary>
        public void SubscribeToPGNs(uint[] pgns)
        {
            lock (_subscribedPgns)
            {
                foreach (var pgn in pgns)
                {
                    _subscribedPgns.Add(pgn);
                }
            }
        }

        /// <summary>
        /// Publishes a message on the bus; false when the bus is not connected or the send failed.
        /// </summary>
        public bool TxMessage(J1939Message message)
        {
            var frame = J1939BusFrame.EncodeMessage(message);
            lock (_txLock)
            {
                var socket = _txSocket;
                if (socket == null || _broken)
                {
                    return false;
                }
                try
                {
                    return socket.Send(frame) == frame.Length;
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    _logger.Warn($"J1939 bus send failed: {ex.Message}");
                    // The poll thread closes the sockets and reconnects.
                    _broken = true;
                    return false;
                }
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _poller.StopPolling();
            CloseSockets();
        }

        private bool Poll()
        {
            if (_disposed)
            {
                return false;
            }

            if (_broken || _txSocket == null)
            {
                if (_txSocket != null)
                {
                    _logger.Warn("J1939 bus connection lost");
                    CloseSockets();
                    _nextAttempt = DateTime.Now + _reconnectPeriod;
                }
                if (DateTime.Now >= _nextAttempt)
                {
                    TryConnect();
                }
                return true;
            }

            foreach (var message in Receive())
            {
                bool subscribed;
                lock (_subscribedPgns)
                {
                    subscribed = _subscribedPgns.Contains(message.PGN);
                }
                if (subscribed)
                {
                    try
                    {
                        J1939MessageReceived?.Invoke(this, message);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"J1939MessageReceived handler failed for {message}", ex);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Takes what has arrived and returns the whole messages in it; a closed connection marks the client broken.
        /// </summary>
        private List<J1939Message> Receive()
        {
            var messages = new List<J1939Message>();
            var socket = _subSocket;
            try
            {
                int available = socket.Available;
                if (available == 0)
                {
                    // Readable with nothing to read means the bus closed the connection.
                    if (socket.Poll(0, SelectMode.SelectRead))
                    {
                        _broken = true;
                    }
                    return messages;
                }
                if (_rxBuffer.Length < _rxCount + available)
                {
                    Array.Resize(ref _rxBuffer, _rxCount + available);
                }
                _rxCount += socket.Receive(_rxBuffer, _rxCount, available, SocketFlags.None);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                _logger.Warn($"J1939 bus receive failed: {ex.Message}");
                _broken = true;
                return messages;
            }

            int offset = 0;
            while (J1939BusFrame.TryDecode(_rxBuffer, offset, _rxCount - offset, out var kind, out var body, out var consumed))
            {
                offset += consumed;
                if (kind == J1939BusFrame.Message)
                {
                    var message = J1939BusFrame.DecodeMessage(body);
                    if (message != null)
                    {
                        messages.Add(message);
                    }
                }
            }
            Array.Copy(_rxBuffer, offset, _rxBuffer, 0, _rxCount - offset);
            _rxCount -= offset;
            return messages;
        }

        private void TryConnect()
        {
            CloseSockets();
            try
            {
                Socket sub;
                Socket tx;
                if (_txEndPoint.Equals(_subEndPoint))
                {
                    tx = sub = Open(_txEndPoint, J1939BusFrame.RoleBoth);
                }
                else
                {
                    sub = Open(_subEndPoint, J1939BusFrame.RoleSubscribe);
                    try
                    {
                        tx = Open(_txEndPoint, J1939BusFrame.RolePublish);
                    }
                    catch
                    {
                        sub.Dispose();
                        throw;
                    }
                }
                _rxCount = 0;
                _subSocket = sub;
                _broken = false;
                _txSocket = tx;
                _logger.Info($"Connected to the J1939 bus tx {_txEndPoint} sub {_subEndPoint}");
            }
            catch (Exception ex) when (ex is SocketException || ex is TimeoutException)
            {
                _logger.Debug($"J1939 bus not reachable ({ex.Message}), retrying in {_reconnectPeriod.TotalSeconds} s");
                _nextAttempt = DateTime.Now + _reconnectPeriod;
            }
        }

        private Socket Open(IPEndPoint endPoint, byte role)
        {
            var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                Task connect = socket.ConnectAsync(endPoint);
                try
                {
                    if (!connect.Wait(ConnectTimeoutMs))
                    {
                        throw new TimeoutException($"Connecting to {endPoint} timed out");
                    }
                }
                catch (AggregateException ex) when (ex.InnerException is SocketException)
                {
                    throw ex.InnerException;
                }
                socket.Send(J1939BusFrame.EncodeHello(role, _clientId));
                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        private void CloseSockets()
        {
            Socket tx;
            lock (_txLock)
            {
                tx = _txSocket;
                _txSocket = null;
            }
            var sub = _subSocket;
            _subSocket = null;
            tx?.Dispose();
            if (sub != null && sub != tx)
            {
                sub.Dispose();
            }
        }

        /// <summary>
        /// Reads <c>tcp://HOST:PORT</c>.
        /// </summary>
        private static IPEndPoint ParseConnectionString(string connection)
        {
            if (!Uri.TryCreate(connection, UriKind.Absolute, out var uri) || uri.Scheme != "tcp" || uri.Port <= 0)
            {
                throw new ArgumentException($"J1939 connection string '{connection}' is not of the form tcp://HOST:PORT", nameof(connection));
            }
            if (!IPAddress.TryParse(uri.Host, out var address))
            {
                address = Dns.GetHostAddresses(uri.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            return new IPEndPoint(address, uri.Port);
        }
    }
}
