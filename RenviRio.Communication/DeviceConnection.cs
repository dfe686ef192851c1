using System;
using System.Text;
using Common.Logging;
using RenviRio.Protocol;

namespace RenviRio.Communication
{
    /// <summary>
    /// The abstract class for device connections. Each connection type of connection must subclass this
    /// abstract parent class.
    /// </summary>
    public abstract class DeviceConnection : IDeviceConnection
    {
        /// <summary>
        /// Logging provider
        /// </summary>
        protected ILog _logger;
        
        /// <summary>
        /// Dispose member
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Sets the parameters for the connection (comm port, tcp/ip address). 
        /// This method must be overridden to cast the args to the correct object to create
        /// the connection.
        /// </summary>
        /// <param name="args">Receives as many arguments as necessary for overriden parent.</param>
        /// <returns>True if the connection is successfully opened.</returns>
        public abstract bool Open(params object[] args);

        /// <summary>
        /// Read buffer.
        /// </summary>
        /// <param name="data">Storage and container for read data.</param>
        /// <returns>True if the data could be read.</returns>
        public abstract bool Read(byte[] data);

        /// <summary>
        /// Reports whether the device is open.
        /// </summary>
        public abstract bool IsOpened { get; }

        /// <summary>
        /// Register a filter to an associated receiver.
        /// </summary>
        /// <param name="filter">The key filter</param>
        /// <param name="receiver">The associated receiver</param>
        public abstract void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver);
 
        /// <summary>
        /// Sends the command to the device.
        /// </summary>
        /// <param name="data">Data to send.</param>
        /// <returns>True if the data was sucessfully written to the connection.</returns>
        public abstract bool Send(Packet data);

        /// <summary>
        /// Sends the command to the device.
        /// </summary>
        /// <param name="data">Data to send.</param>
        /// <returns>True if the data was sucessfully written to the connection.</returns>
        public abstract bool Send(byte[] data);

        /// <summary>
        /// Starts receipt of data from LT300 device.
        /// </summary>
		public abstract void StartReceiver();

        /// <summary>
        /// Unregisters the filters that all receivers are using.
        /// </summary>
        /// <param name="filter">The key filter</param>
        public abstract void UnregisterFilter(IPacketFilter filter);

        /// <summary>
        /// The address assigned to the Device over the bus.  Will be 0 for device.
        /// The first connected slave will be 1.  Next slave will be 2 and so on.
        /// </summary>
        public byte Address { get; set; }

        /// <summary>
        /// Signals a change in the connection status, open or closed.
        /// </summary>
        public event EventHandler<bool> ConnectionStatusChanged;

        /// <summary>
        /// Received connection status.
        /// </summary>
        public bool ConnectionStatus { get; protected set; }

        /// <summary>
        /// The type of connection used to reach the device.
        /// </summary>
        public DeviceConnectionType ConnectionType { get; protected set; }

        /// <summary>
        /// DeviceInformation received from the Device
        /// </summary>
        public DeviceInfo DeviceInformation { get; set; }

        /// <summary>
        /// Signals when device information is updated.
        /// </summary>
        public event EventHandler<DeviceInfo> DeviceInformationUpdated;

        /// <summary>
        /// Indicates the last received contact from this device.
        /// </summary>
        public DateTime LastReceived { get; set; }

        /// <summary>
        /// Is this connection to a Slave
        /// </summary>
        public bool IsSlave { get; protected set; }

        /// <summary>
        /// Signals when a (Pelsalix) connection receives a valid packet failing critical checks (crc).
        /// </summary>
        public event EventHandler<Packet> CrcPacketFail;

        /// <summary>
        /// Event to signal a point was received.  This event is invoked for every data point received.  
        /// </summary>
        public event PacketReceivedEventHandler PacketReceived;

        /// <summary>
        /// Connection status changed.
        /// </summary>
        protected void InvokeConnectionStatusChanged()
        {
            // The event is read twice without being copied to a local first. InvokeCrcPacketFail
            // below copies it to a local before checking it.
            if (ConnectionStatusChanged != null)
            {
                ConnectionStatusChanged(this, ConnectionStatus);
            }
        }

        /// <summary>
        /// Protocol Crc32 Packet failed after contact established with device.
        /// </summary>
        protected void InvokeCrcPacketFail(Packet crcPacket)
        {
            var handler = CrcPacketFail;
            if (handler != null)
            {
                handler(this, crcPacket);
            }
        }

        /// <summary>
        /// This function will close this DeviceConnection
        /// </summary>
        public virtual void Close()
        {
            // The change event fires only on a real transition from open to closed, so repeated
            // Close calls raise nothing.
            if (ConnectionStatus)
            {
                ConnectionStatus = false;
                InvokeConnectionStatusChanged();
            }
        }

        /// <summary>
        /// This function will send a Device lock command making that device disregard all other USB communication with 
        /// the exception of disconnect events.
        /// </summary>
        public virtual void LockBus()
        {
            // The lock is sent as raw bytes, with no packet framing or CRC added here.
            Send(DeviceConstants.UsbLockKey);    
        }

        /// <summary>
        /// This function sends a copy of the packet to the subscribers of the PacketReceived function even if they
        /// have registered a filter.
        /// </summary>
        /// <param name="packet">Instance of packet passed to consumers</param>
        public virtual void ReceivePacket(ReceivedPacket packet) {
            // Every subscriber receives the packet whatever filter is registered. The device-info
            // update runs after the subscribers.
            if(packet == null)
                throw new ArgumentNullException("packet");

            // A new event-args object is made per call, but every subscriber sees the same
            // ReceivedPacket instance.
            PacketReceived?.Invoke(this, new PacketReceivedEventArgs(packet));

            // If this is a DeviceInfo packet then we should parse it and update the device info for this device.
            UpdateDeviceInfoAndConnectionStatus(packet);
            TraceLogPacketBytes(packet.Packet);
        }

        /// <summary>
        /// This function is used to update the DeviceInfo data and update the ConnectionStatus.
        /// </summary>
        /// <param name="packet">received packet</param>
        private void UpdateDeviceInfoAndConnectionStatus(ReceivedPacket packet) {
            // Only packets from this connection's own address may update its device info or
            // status.
            if (packet.Packet.SourceAddress != Address)
                return;

            // Any other packet type leaves the info and the connection status untouched.
            if (packet.Packet.Type != PacketType.DeviceInfoResponse && packet.Packet.Type != PacketType.DeviceInfoVerboseResponse)
                return;

            DeviceInfo info = null;

            if (packet.Packet.Type == PacketType.DeviceInfoResponse)
            {
                info = DeviceInfoUnpacker.GetDeviceInfo(packet.Packet);
            }
            else
            {
                info = DeviceInfoVerboseParser.GetDeviceInfo(packet.Packet);
            }

            // A placeholder verbose reply is ignored entirely, without updating the info or
            // marking the connection as connected.
            if (IsDeviceVerboseInfoDefault(info)) {
                return;
            }

			// The info is replaced only when it is new or different. A non-verbose reply arms the
			// flag so the next RequestDeviceInformation also sends a verbose request.
			if (DeviceInformation == null || DeviceInformation.DoesNotMatchExistingDeviceInfo(info)) {
			    if (!info.IsVerbose) {
			        _requestVerboseInfo = true;
			    }
				DeviceInformation = info;
				DeviceInformationUpdated?.Invoke(this, DeviceInformation);
                _logger.Info("DeviceInformation Update " + GetDeviceConnectionString(this));
			}

            // Packet returned as device info. Match found. Device Accounted for.
		    if (_logger.IsTraceEnabled) {
		        _logger.TraceFormat("DeviceInfoRequest Packet Received! " + GetDeviceConnectionString(this));
		    }

			// The status event fires only on the transition to connected. A device-info packet is
			// the only thing here that sets the status to connected.
			if (ConnectionStatus) return;
			ConnectionStatus = true;
			ConnectionStatusChanged?.Invoke(this, ConnectionStatus);
		}

		private bool IsDeviceVerboseInfoDefault(DeviceInfo info) {
			// This matches the placeholder verbose reply: a default branch name, all bits set in
			// the part number, and version 0.0.65535.65535. All of these must hold together.
			return (info.IsVerbose
					&& info.BranchName.Contains("PFW_DEFAULT")
					&& info.PartNumber == UInt32.MaxValue
					&& info.ApplicationSoftwareVersion.Major == 0
					&& info.ApplicationSoftwareVersion.Minor == 0
					&& info.ApplicationSoftwareVersion.Patch == 65535
					&& info.ApplicationSoftwareVersion.Build == 65535);
		}

        /// <summary>
        /// If the _logger.Log has trace enabled, it will make the byte data readable and print it.
        /// </summary>
        /// <param name="packet">Packet object containing the byte array to trace log</param>
        private void TraceLogPacketBytes(Packet packet) {
            // This section is for debugging only and is not readable to the user.
            if (_logger.IsTraceEnabled) {
                var allbytes = packet.GetAllPacketBytes();
                var packetStr = new StringBuilder();
                foreach (var o in allbytes) {
                    // Each byte prints as "0x.. ," with two lowercase hex digits, for example 10
                    // becomes "0x0a ,".
                    packetStr.AppendFormat("0x{0:x2} ,", o);
                }
                var finalPacketStr = packetStr.ToString();
                _logger.Trace(finalPacketStr);
            }
        }

        /// <summary>
        /// This function will get all the relevant parameters about the device contained in it and present it in
        /// readable format.
        /// </summary>
        /// <param name="device">DeviceConnection with populated device Info members.</param>
        /// <returns>A string containing the individual members</returns>
        public static string GetDeviceConnectionString(IDeviceConnection device) {
            // DeviceInformation must be set before this is called, because it is dereferenced
            // without a check.
            var deviceInfo = device.DeviceInformation;
            var strBuilder = new StringBuilder();

            strBuilder.AppendLine();
            strBuilder.AppendLine(string.Format("Name: {0}, Part Number: {1}", deviceInfo.DeviceName, deviceInfo.PartNumber));
            strBuilder.AppendLine(string.Format("Version: {0}, Serial#: {1}", deviceInfo.ApplicationSoftwareVersion, deviceInfo.SerialNumber));
            strBuilder.AppendLine(string.Format("Modality: {0}, Address: {1}, HwRev: {2}, Platform: {3}", 
                device.ConnectionType, device.Address, deviceInfo.HardwareRevision, deviceInfo.GetHardwarePlatformString()));

            if (deviceInfo.IsVerbose) {
                strBuilder.AppendLine(string.Format("Branch Name: {0}, Accessories: {1}", deviceInfo.BranchName, deviceInfo.HardwareAccessories));
                strBuilder.AppendLine(string.Format("Bootloader: {0}, Pfw: {1}, Pfw Branch: {2}", 
                    deviceInfo.BootloaderVersion, deviceInfo.PfwSoftwareVersion, deviceInfo.PfwBranchName));
                strBuilder.AppendLine(string.Format("Errors: {0}, Last Error: {1}", deviceInfo.ActiveErrors, deviceInfo.LastErrorCode));
                strBuilder.AppendLine(string.Format("Comm Modules: {0} ", deviceInfo.CommunicationModulesCount));
                // Modules 1 to 3 print according to the count. The fourth prints only for a count
                // of exactly 4, so larger counts print only the first three.
                if (deviceInfo.CommunicationModulesCount >= 1) {
                    strBuilder.Append(string.Format(" {0}", deviceInfo.CommunicationModule1Version));
                }
                if (deviceInfo.CommunicationModulesCount >= 2) {
                    strBuilder.Append(string.Format(" {0}", deviceInfo.CommunicationModule2Version));
                }
                if (deviceInfo.CommunicationModulesCount >= 3) {
                    strBuilder.Append(string.Format(" {0}", deviceInfo.CommunicationModule3Version));
                }
                if (deviceInfo.CommunicationModulesCount == 4) {
                    strBuilder.Append(string.Format(" {0}", deviceInfo.CommunicationModule4Version));
                }
            }
            // This is used between each device information.
            strBuilder.AppendLine();
            return strBuilder.ToString();
        }

        /// <summary>
        /// This is set when a non-verbose info reply arrives and cleared once a verbose request has
        /// been sent.
        /// </summary>
        private bool _requestVerboseInfo;
        /// <summary>
        /// This function will request device information from Lt3000FW.
        /// </summary>
        /// <param name="pollSlaves">Device will poll slaves on RS-485 if set to true</param>
        /// <param name="requestVerbose">This flag requests extra information about the device if set to true</param>
        public bool RequestDeviceInformation(bool pollSlaves, bool requestVerbose) {
            // Both packets are always built, even when the verbose one is not sent.
            var packet = PacketFactory.GetDeviceInfoRequestPacket(pollSlaves);
            var readVerbosePacket = PacketFactory.GetDeviceInfoVerboseRequestPacket();
            // The verbose request is sent only when the caller asks for it and either the device
            // is not connected yet or a non-verbose reply armed the flag. It goes out before the
            // plain info request.
            if ((!ConnectionStatus || _requestVerboseInfo) && requestVerbose) {
                Send(readVerbosePacket);
				_requestVerboseInfo = false;
			}
            // The return value reflects only the plain info send. The result of the verbose send
            // is discarded.
            return Send(packet);
        }
    }
}
