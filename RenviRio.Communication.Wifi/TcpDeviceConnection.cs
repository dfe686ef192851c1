/*
 * Provides a device connection that talks to one controller over TCP and can also open a UDP side
 * channel once the device agrees to it. A background poller calls TCPReceiver, which drains the
 * socket, rebuilds packets byte by byte, and either hands them to a registered slave filter or
 * checks their CRC and raises them as packets from this device. Packet types added with
 * AddUDPSendPacketRoute go out through the UDP send socket instead of TCP. The UDP setup only
 * starts after SetupUDPConfiguration; the next connection-status change to true sends a
 * configuration request, and a successful reply opens both UDP sockets and starts the second
 * poller.
 */
using RenviRio.Communication;
using RenviRio.Protocol;
using Common.Tools;
using Common.Tools.Background;
using System;
using System.Collections.Generic;

namespace RenviRio.Communication.Wifi
{
    public class TcpDeviceConnection : DeviceConnection
    {
        private ISocketFactory _socketFactory;
        private IBackgroundPollFactory _pollerFactory;
        private ISocket _socket;
        private readonly IBackgroundPoll _tcpReceivePoller;
        /// <summary>
        /// Partly assembled TCP packet; it is kept across poll calls so a packet split over several
        /// reads is finished on a later call.
        /// </summary>
        private ReceivedPacket _currentPacket;
        private readonly string _ip;
        private readonly ushort _port;
        private readonly TimeSpan _timeout;
        private readonly IDateTimeProvider _dateTime;
        private bool _disposed;
        private readonly ILogProvider _logProvider;


        private byte[] _localIpAddress;
        private ushort _listenPort;
        private ushort _sendPort;
        private ISocket _sendUDP;
        private ISocket _receiveUdp;
		/// <summary>
		/// Moves NotRequested to ConfiguredLocally in SetupUDPConfiguration, to RequestedNoReply
		/// when the request is sent, then to ConfirmedConfiguration or DeniedConfiguration on the
		/// reply; a status change back resets any requested state to ConfiguredLocally.
		/// </summary>
		public UDPConfigurationState UDPState { get; private set; }
        private IBackgroundPoll _udpReceivePoller;
        private ReceivedPacket _currentUDPPacket;
        /// <summary>
        /// Packet types that Send(Packet) sends over UDP rather than TCP.
        /// </summary>
        private HashSet<PacketType> _sendToUDPRoute;
        /// <summary>
        /// Maps each slave filter to the connection that receives packets it accepts; a packet goes
        /// to the first filter in enumeration order that accepts it.
        /// </summary>
        private Dictionary<IPacketFilter, IDeviceConnection> _filters;
        public static int UDP_BYTE_BUFFER_SIZE = 8192;
        /// <summary>
        /// Sized from UDP_BYTE_BUFFER_SIZE when the instance is created, so changing that static
        /// value later affects only connections created afterwards.
        /// </summary>
        private byte[] receiveUDPBuffer = new byte[UDP_BYTE_BUFFER_SIZE];

        /// <summary>
        /// Throws ArgumentException when the socket factory returns a socket that rejects the IP
        /// string; a null socket skips that check.
        /// </summary>
        public TcpDeviceConnection(ILogProvider logProvider, ISocketFactory socketFactory, IBackgroundPollFactory pollerFactory, string ip, ushort port,
             TimeSpan? timeout, IDateTimeProvider dateTime)
        {
            base.ConnectionType = DeviceConnectionType.TCP;
            _logProvider = logProvider;
            _logger = _logProvider.GetLogger<TcpDeviceConnection>();
            _socketFactory = socketFactory;
            _socket = _socketFactory.GetTcpSocket(_logProvider);

            _pollerFactory = pollerFactory;
            // Each poller is created with one poll method; TCP and UDP receiving run on separate
            // pollers so they can be started and stopped independently.
            _tcpReceivePoller = pollerFactory.GetNewBackgroundPoll(1);
            _tcpReceivePoller.PollMethod = TCPReceiver;

            _currentPacket = null;

			_filters = new Dictionary<IPacketFilter, IDeviceConnection>();
            _ip = ip;
            _port = port;
            _disposed = false;
            UDPState = UDPConfigurationState.NotRequested;

            _udpReceivePoller = pollerFactory.GetNewBackgroundPoll(1);
            this._udpReceivePoller.PollMethod = this.UDPReceiver;

            this._sendToUDPRoute = new HashSet<PacketType>();

            // Ties the UDP handshake to the base class's connection-status event; see
            // HandleConnectionStatusChanged.
            base.ConnectionStatusChanged += this.HandleConnectionStatusChanged;

            // A null timeout becomes TimeSpan.Zero, which CheckTimeOut treats as no timeout at
            // all.
            if (timeout == null)
                _timeout = TimeSpan.Zero;
            else
                _timeout = timeout.Value;

            _dateTime = dateTime;
            // MinValue marks "nothing received yet", so the timeout check stays idle until the
            // first packet from this device arrives.
            base.LastReceived = _dateTime.MinValue;

            if (_socket != null && !_socket.CheckIPValid(ip))
                throw new ArgumentException("IP is not valid:" + ip, "ip");

        }

        /// <summary>
        /// The IP address this connection opens.
        /// </summary>
        public string IpAddress => _ip;

        public override bool IsOpened
        {
            get { return _socket.Connected; }
        }

        public override bool Send(byte[] data)
        {
            if (_socket == null)
                return false;
            if (!_socket.Connected)
                return false;
            // Success means the socket reported sending the whole array; a partial send returns
            // false with no retry.
            return _socket.Send(data, data.Length) == data.Length;
        }

        public override bool Read(byte[] data)
        {
            throw new NotImplementedException();
        }

        public override bool Send(Packet data)
        {
            // A routed type never falls back to TCP: if the UDP send socket is missing or
            // unconnected the send fails.
            if (_sendToUDPRoute.Contains(data.Type))
            {
                if (this._sendUDP == null)
                    return false;
                if (!this._sendUDP.Connected)
                    return false;
                var segment = data.GetCompletePortion();
                return (this._sendUDP.Send(segment.Array, segment.Count) == segment.Count);
            }
            else
            {

                if (_socket == null)
                    return false;
                if (!_socket.Connected)
                    return false;

                var segment = data.GetCompletePortion();
                int sendLength = _socket.Send(segment.Array, segment.Count);

                if (data.Type == PacketType.DeviceInfoRequest)
                {
                    _logger.Trace("DeviceInfoRequest Packet Send!");
                }

                return (sendLength == segment.Count);
            }
        }

        public override void StartReceiver()
        {
            _tcpReceivePoller.StartPolling();
        }

        public override bool Open(params object[] args)
        {

            // Connection success is read back from the socket rather than from ConnectIP, and the
            // args are not used.
            _socket.ConnectIP(_ip, _port);

            return _socket.Connected;
        }

        public override void Close()
        {
            // Resetting LastReceived keeps a later reopen from timing out against the time of the
            // last packet before this close.
            base.LastReceived = _dateTime.MinValue;
            _tcpReceivePoller.StopPollingNoWait();
            _socket.Close();

            //UDP Code
            this._udpReceivePoller.StopPollingNoWait();

            if (this._sendUDP != null)
            {

                this._sendUDP.Close();
                this._sendUDP = null;

            }
            if (this._receiveUdp != null)
            {

                this._receiveUdp.Close();
                this._receiveUdp = null;

            }

            // The base Close runs only after both pollers are stopped and the sockets are closed.
            base.Close();
            _logger.Info("TCP Device Closed");
        }

        public override void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver)
        {
            // Dictionary.Add throws if the same filter is registered twice.
            _filters.Add(filter, receiver);
        }

        public override void UnregisterFilter(IPacketFilter filter)
        {
            // Removing a filter that is not registered is a no-op.
            _filters.Remove(filter);
        }

        /// <summary>
        /// Receive scratch buffer, created on first use and reset on each later poll instead of
        /// reallocated.
        /// </summary>
        RxData tcpRxData;

        /// <summary>
        /// Returns false when nothing was processed or when packet parsing failed, and true after a
        /// batch of bytes was walked; any failure discards the partial packet so parsing restarts
        /// at the next start byte.
        /// </summary>
        internal bool TCPReceiver()
        {
            if (_socket == null)
                return false;

            // The timeout check runs on every poll, even when no bytes are waiting, so a silent
            // device is still detected.
            if (CheckTimeOut())
                return false;

            if (!(_socket?.Connected ?? false))
                return false;

            if (_socket?.Available == 0)
                return false;

            // allocate or reset
            if (tcpRxData == null)
                tcpRxData = new RxData();
            else
                tcpRxData.ResetData();

            // Bytes are read one at a time into the ring buffer; the counter wraps to zero at
            // MaxBufferLength, so a burst longer than that overwrites the start of the buffer.
            while (_socket?.Available > 0)
            {
                tcpRxData.bytesRead = _socket.Receive(tcpRxData.buffer, 1);

                if (tcpRxData.bytesRead == 1)
                {
                    tcpRxData.rxBuffer[tcpRxData.bufCounter] = tcpRxData.buffer[0];
                    tcpRxData.bufCounter = (ushort)((tcpRxData.bufCounter + 1) % tcpRxData.MaxBufferLength);
                }
                else
                {
                    _logger.WarnFormat("read unexpected number of bytes {0}", tcpRxData.bytesRead);
                    _currentPacket = null;
                    return false;
                }

            }

            // Trims rxBuffer to the received bytes so the foreach below sees only data from this
            // poll.
            tcpRxData.FitBufferToData();

            // process each received byte
            foreach (byte b in tcpRxData.rxBuffer)
            {
                if (_currentPacket == null)
                {
                    // Outside a packet, bytes are skipped until the first start byte, which lets
                    // the parser resynchronise after garbage or a failed packet.
                    if (b == Packet.PacketId0Value)
                    {
                        _currentPacket = new ReceivedPacket();
                    }
                    else
                    {
                        _logger.TraceFormat("read unexpected byte {0}", b);
                        continue;
                    }
                }

                _currentPacket.Packet.Append(b);
                bool validatedAndReset = false;

                try
                {
                    // ValidateAndReset can throw for malformed data; both the exception and a
                    // false result drop the current packet and stop processing for this poll, so
                    // remaining bytes from this read are not parsed.
                    validatedAndReset = _currentPacket.Packet.ValidateAndReset();
                }
                catch (IndexOutOfRangeException indexOutOfRangeException)
                {
                    _logger.Warn("ValidateAndReset IndexOutOfRangeException", indexOutOfRangeException);
                    _currentPacket = null;
                    return false;
                }

                if (!validatedAndReset)
                {
                    _logger.Warn("ValidateAndReset failed");
                    _currentPacket = null;
                    return false;
                }

                if (_currentPacket.Packet.IsComplete)
                {
                    _currentPacket.ReceiveComplete();

                    // If packet for a slave device, apply filters
                    if (_currentPacket.Packet.SourceAddress != base.Address)
                    {
                        if (_logger.IsTraceEnabled)
                        {
                            _logger.TraceFormat("Packet received from the slave address {0}.", _currentPacket.Packet.SourceAddress);
                        }

                        bool consumed = false;
                        foreach (KeyValuePair<IPacketFilter, IDeviceConnection> kvp in _filters)
                        {
                            if (kvp.Key.Apply(_currentPacket.Packet))
                            {

                                kvp.Value.ReceivePacket(_currentPacket);
                                consumed = true;
                                break;
                            }
                        }

                        if (!consumed)
                        {
                            // Packets no filter accepts are raised through UnroutedPacketReceived
                            // rather than dropped.
                            ProcessUnroutedPacket(_currentPacket);
                        }
                    }
                    else
                    {
                        // Checked again because a disconnect during processing should keep
                        // LastReceived from being refreshed.
                        if (!(_socket?.Connected ?? false))
                            return false;
                        // received packet from this device
                        base.LastReceived = _dateTime.Now;
                        if (!_currentPacket.Packet.VerifyPacketCrc())
                        {
                            _logger.Error("Packet CRC Fail");
                            base.InvokeCrcPacketFail(_currentPacket.Packet);
                            _currentPacket = null;
                        }
                        else
                            ReceivePacket(_currentPacket);
                    }

                    _currentPacket = null;
                }
            }

            return true;
        }

        /// <summary>
        /// Also gives every slave connection a chance to run its own timeout check, since slaves
        /// have no poller of their own here.
        /// </summary>
        private bool CheckTimeOut()
        {
            // check timeouts for slave devices
            foreach (KeyValuePair<IPacketFilter, IDeviceConnection> kvp in _filters)
            {
                SlaveDeviceConnection sdc = kvp.Value as SlaveDeviceConnection;

                if (sdc != null)
                {
                    sdc.CheckTimeout();
                }
            }

            if (base.LastReceived != _dateTime.MinValue && _timeout != TimeSpan.Zero)
            {
                // With a 5 s timeout, a last packet at t=0 s and a poll at t=6 s, 6 > 5 so the
                // device times out; at t=5 s it does not, as the comparison is strict.
                if (_dateTime.Now.Subtract(base.LastReceived) > _timeout)
                {
                    _logger.DebugFormat("TIMEOUT: Device {0} timed out. Changing connection status to Not Connected.", Address);
                    base.LastReceived = _dateTime.MinValue;
                    // The status event fires only on the change from connected to not connected,
                    // while LastReceived is reset in either case so the timeout triggers once.
                    if (base.ConnectionStatus)
                    {
                        base.ConnectionStatus = false;
                        base.InvokeConnectionStatusChanged();
                    }
                    return true;
                }
            }

            return false;
        }

        public event PacketReceivedEventHandler UnroutedPacketReceived;

        private void ProcessUnroutedPacket(ReceivedPacket receivedPacket)
        {
            _logger.Trace("UnroutedPacketReceived Packet Received (NO CRC CHECK)!");
            UnroutedPacketReceived?.Invoke(this, new PacketReceivedEventArgs(receivedPacket));
        }

        public SlaveDeviceConnection CreateSlaveConnection(byte slaveAddress)
        {
            // The slave shares this connection's timeout and clock and is given this connection as
            // its parent.
            return new TcpSlaveDeviceConnection(this, _logProvider, slaveAddress, _timeout, this._dateTime);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close runs once; later Dispose calls see _disposed and do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {          
                    Close();
                    _disposed = true;
                }
            }
        }

        public void SetupUDPConfiguration(ushort listenPort, ushort outboundPort)
        {
            // Only stores the ports; nothing is sent until the TCP connection reports it is
            // connected.
            _listenPort = listenPort;
            _sendPort = outboundPort;
            this.UDPState = UDPConfigurationState.ConfiguredLocally;
        }

        public bool AddUDPSendPacketRoute(PacketType filter)
        {
            // Returns false if the type was already routed to UDP.
            return _sendToUDPRoute.Add(filter);
        }

        private void SendUDPConfigRequest()
        {
            // Only a locally configured, not yet requested state sends a request, which keeps a
            // repeated status event from sending a second one.
            if (UDPState == UDPConfigurationState.ConfiguredLocally)
            {
                _localIpAddress = _socket.GetLocalIpBytes();
                // The listener is subscribed before the request is sent so a fast reply is not
                // missed.
                this.PacketReceived += this.UDPConfigurationResponseListener;
                UDPState = UDPConfigurationState.RequestedNoReply;
                UDPConfigRequestFormatter udpConfigRequest = new UDPConfigRequestFormatter();
                udpConfigRequest.CreatePacket(base.Address);

                udpConfigRequest.SetRequestData(_localIpAddress, _listenPort);
                udpConfigRequest.CompletePacket();

                // Sent through Send(Packet), so it goes over TCP unless its type was routed to
                // UDP.
                this.Send(udpConfigRequest.Packet);
            }
        }

        private void UDPConfigurationResponseListener(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            if (e.ReceivedPacket.Packet.Type == PacketType.UDPConfigResponse)
            {
                // The listener unsubscribes on the first configuration response, whether it
                // reports success or failure.
                this.PacketReceived -= this.UDPConfigurationResponseListener;
                if (UDPConfigResponseParser.GetUDPConfigResult(e.ReceivedPacket.Packet))
                {
                    _logger.Debug("Got successful udp configuration");
                    if (this._sendUDP == null)
                        this._sendUDP = this._socketFactory.GetUdpSocket(this._logProvider);
                    if (this._sendUDP != null)
                        this._sendUDP.ConnectIP(this._ip, this._sendPort);
                    if (this._receiveUdp == null)
                        this._receiveUdp = this._socketFactory.GetUdpSocket(this._logProvider);
                    if (this._receiveUdp != null)
                        this._receiveUdp.ConnectAnyIP(this._listenPort);
                    this.UDPState = UDPConfigurationState.ConfirmedConfiguration;
                    this._udpReceivePoller.StartPolling();
                }
                else
                {
                    _logger.Error("UDP Configuration failed at controller side");
                    this.UDPState = UDPConfigurationState.DeniedConfiguration;
                }
            }
        }

        public bool UDPReceiver()
        {
            // Outside ConfirmedConfiguration this does nothing and still reports true.
            if (this.UDPState == UDPConfigurationState.ConfirmedConfiguration)
            {

                int rxBytes, udpBytesAvail = this._receiveUdp.Available;

                if (udpBytesAvail > 0)
                {

                    // One call reads up to the whole buffer; a packet cut at the end of the read
                    // is finished from the next read because _currentUDPPacket persists.
                    rxBytes = this._receiveUdp.Receive(this.receiveUDPBuffer, receiveUDPBuffer.Length);

                    for (int i = 0; i < rxBytes; i++)
                    {
                        byte b = this.receiveUDPBuffer[i];

                        // Unlike the TCP path, no start byte is awaited: any byte begins a new
                        // packet.
                        if (_currentUDPPacket == null)
                        {
                            _currentUDPPacket = new ReceivedPacket();
                        }

                        _currentUDPPacket.Packet.Append(b);
                        bool validatedAndReset = false;

                        try
                        {
                            validatedAndReset = _currentUDPPacket.Packet.ValidateAndReset();
                        }
                        catch (IndexOutOfRangeException indexOutOfRangeException)
                        {
                            this._logger.Warn("UDP ValidateAndReset IndexOutOfRangeException", indexOutOfRangeException);
                            _currentUDPPacket = null;
                            return false;
                        }

                        if (!validatedAndReset)
                        {
                            this._logger.Warn("UDP ValidateAndReset failed" + " Available was " + udpBytesAvail.ToString() + " count was " + rxBytes.ToString());
                            _currentUDPPacket = null;
                            return false;
                        }

                        if (_currentUDPPacket.Packet.IsComplete)
                        {
                            _currentUDPPacket.ReceiveComplete();

                            // Every complete UDP packet is CRC-checked and treated as from this
                            // device; slave filters and LastReceived are not involved.
                            if (!_currentUDPPacket.Packet.VerifyPacketCrc())
                            {
                                _logger.Error("Packet CRC Fail");
                                base.InvokeCrcPacketFail(_currentUDPPacket.Packet);
                                _currentUDPPacket = null;
                            }
                            else
                                ReceivePacket(_currentUDPPacket);

                            _currentUDPPacket = null;
                        }
                    }
                }
            }

            return true;
        }

        private void HandleConnectionStatusChanged(object sender, bool e)
        {
            // A connect event starts the handshake only from ConfiguredLocally; any other event
            // stops UDP receiving.
            if (e && (this.UDPState == UDPConfigurationState.ConfiguredLocally))
            {
                _logger.Info("Connection opened, starting udp connection");
                this.SendUDPConfigRequest();
            }
            else
            {
                _logger.Info("Stopping udp pollers and disconnecting");
                if (this._udpReceivePoller != null)
                    this._udpReceivePoller.StopPolling();
                if (this._receiveUdp != null)
                    this._receiveUdp.Close();
                // Returning to ConfiguredLocally lets the next connect event send a fresh
                // configuration request.
                if (this.UDPState != UDPConfigurationState.NotRequested)
                    this.UDPState = UDPConfigurationState.ConfiguredLocally;
            }
        }
    }
}
