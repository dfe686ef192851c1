using Common.Logging;
using RenviRio.Protocol;
using Common.Tools;
using Common.Tools.Background;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace RenviRio.Communication.BluetoothClassic
{
	/// <summary>
	/// One link to a single paired device, driven by three background polls: byte receiver,
	/// periodic info request and silence watchdog.
	/// </summary>
	public class BTClassicDeviceConnectionCommon : DeviceConnection
	{
		#region Events

		/// <summary>
		/// Triggered when packet receiver receives a packet not addressed to current device.
		/// </summary>
		public event PacketReceivedEventHandler UnroutedPacketReceived;

		/// <summary>
		/// Triggered when connection was exited by the other device.
		/// </summary>
		public event EventHandler<short> OnConnectionLost;

		#endregion Events

		private readonly int _timeOut;
		private readonly bool _pollSlaves;
		private readonly ILogProvider _logProvider;
		private readonly IDateTimeProvider _dateTimeProvider;
		private readonly IBackgroundPoll _pollerReceiver;
		private IBackgroundPoll _watchPoller;
		private ReceivedPacket _currentPacket;
		private Dictionary<IPacketFilter, IDeviceConnection> _filters;
		private Stopwatch _watch;
		private ArraySegment<byte> _transmissionBuffer;
		private IBackgroundPoll _poller;
		/// <summary>
		/// Pause inside the receiver after a failed read, before OnConnectionLost is raised.
		/// </summary>
		private int ReconnectionSleepTimeMs { get; }
		/// <summary>
		/// Watch time at the last received byte; the watchdog compares it with the current elapsed
		/// time.
		/// </summary>
		private long _lastReception;

		/// <summary>
		/// Gets a value indicating if the connection is opened and able to transmit
		/// and receive packets.
		/// </summary>
		public override bool IsOpened
		{
			get
			{
				return BluetoothConnection.Connected;
			}
		}

		public short ConnectionAttempts { get; set; }

		public bool DisconnectRequested { get; set; }

		public short MaxConnectionAttempts { get; private set; }

		public string BluetoothName // paired device name
		{
			get
			{
				return this.BluetoothConnection.BluetoothName;
			}
			set
			{
				this.BluetoothConnection.BluetoothName = value;

			}
		}

		public string MacAddress
		{
			get
			{
				return this.BluetoothConnection.MacAddress;
			}
			set
			{
				this.BluetoothConnection.MacAddress = value;
			}
		} // paired device mac address

		public IBluetoothClassicConnection BluetoothConnection
		{
			get; set;
		}

		public BTClassicDeviceConnectionCommon(IBluetoothClassicConnection bluetoothConnection, IBackgroundPollFactory pollFactory, ILogProvider logProvider, IDateTimeProvider dateTimeProvider, int timeOutTimeMs, bool pollSlaves)
			: this(bluetoothConnection, pollFactory, logProvider.GetLogger<BTClassicDeviceConnectionCommon>(), timeOutTimeMs: timeOutTimeMs, pollSlaves: pollSlaves)
		{
			_logProvider = logProvider;
			_dateTimeProvider = dateTimeProvider;
		}

		public BTClassicDeviceConnectionCommon(IBluetoothClassicConnection bluetoothConnection, IBackgroundPollFactory pollFactory, ILog log, short maxConnectionAttempts = 2, int reconnectionSleepTimeMs = 500, int sendDeviceInfoRequestTimeMs = 3000, int timeOutTimeMs = 6000, bool pollSlaves = true)
		{
			// Starts at 1 so the first failed read counts as attempt 1 against
			// MaxConnectionAttempts.
			this.ConnectionAttempts = 1;
			this.MaxConnectionAttempts = maxConnectionAttempts;
			this.ReconnectionSleepTimeMs = reconnectionSleepTimeMs;
			this._timeOut = timeOutTimeMs;
			this._pollSlaves = pollSlaves;
			base.ConnectionType = DeviceConnectionType.BluetoothClassic;
			this._logger = log;
			this.BluetoothConnection = bluetoothConnection;
			// Period 1 keeps the receiver loop restarting almost immediately after each packet.
			this._pollerReceiver = pollFactory.GetNewBackgroundPoll(1);
			this._pollerReceiver.PollMethod = Receiver;
			this._poller = pollFactory.GetNewBackgroundPoll(sendDeviceInfoRequestTimeMs); // used to send device information request
			this._poller.PollMethod = RequestInformation;
			this._watchPoller = pollFactory.GetNewBackgroundPoll(timeOutTimeMs);  // used to monitor communication timeout.
			this._watchPoller.PollMethod = CheckTimeOut;
			this._currentPacket = null;
			this._filters = new Dictionary<IPacketFilter, IDeviceConnection>();
			this._watch = new Stopwatch();
		}

		private bool CheckTimeOut()
		{
			// The watch is restarted on every byte, so elapsed time is measured from the previous
			// byte. With the default 6000 ms, a link that sends nothing for more than 6 s is
			// closed.
			if (_watch.ElapsedMilliseconds - _lastReception > _timeOut)
			{
				_logger.Error(" Connection timedout on device " + this.BluetoothName + " " + this.MacAddress + " ");
				// Set before Close so a receiver loop still running sees the request and stops
				// instead of reconnecting.
				DisconnectRequested = true;
				Close();
			}
			// Always returns true so the poll keeps running until Close stops it.
			return true;
		}

		/// <summary>
		/// Closes the link when nothing has been received for the timeout; the enumerator calls it
		/// on its own timeout poll.
		/// </summary>
		public void CheckTimeout()
		{
			CheckTimeOut();
		}

		/// <summary>
		/// Creates the connection for a slave behind this device, which shares this link and its
		/// timeout.
		/// </summary>
		public SlaveDeviceConnection CreateSlaveConnection(byte slaveAddress)
		{
			return new SlaveDeviceConnection(_logProvider, this, slaveAddress, TimeSpan.FromMilliseconds(_timeOut), _dateTimeProvider);
		}

		/// <summary>
		/// Works in communication thread to poll for device info while there is communication
		/// </summary>
		/// <returns></returns>
		private bool RequestInformation()
		{
			return RequestDeviceInformation(_pollSlaves, true);
		}

		/// <summary>
		/// Reads one whole packet byte by byte per poll. A false return ends with this connection
		/// null or not connected.
		/// </summary>
		internal bool Receiver()
		{
			if (this.BluetoothConnection == null)
			{
				_logger.Trace(" BluetoothCComm is null ");
				return false;
			}

			if (!this.BluetoothConnection.Connected)
			{
				_logger.Trace(" BluetoothCComm is not connected " + this.BluetoothName + "  " + this.MacAddress);
				return false;
			}

			try
			{
				//Receive packet
				this._currentPacket = new ReceivedPacket();

				_logger.Trace(" Start Receiving Packets  :  " +
					this.BluetoothName + "  " + this.MacAddress);

				if (this._currentPacket != null)
				{
					//packet received
					string data = "";
					// Blocks until the packet reports itself complete; each byte read is one call
					// to Receive.
					while (!this._currentPacket.Packet.IsComplete)
					{
						//Receives a byte from the device
						short status = this.BluetoothConnection.Receive();

						// A read timeout is fatal only once the retry budget is used up. Below it,
						// the same value falls through to the reconnect branch.
						if ((status == -1) && (ConnectionAttempts >= MaxConnectionAttempts)) // read timeout
						{
							_logger.Debug($" Packets  : { status } { this.BluetoothName }  { this.MacAddress }");
						}

						//Checks if the connection should be closed before next read.
						if (!DisconnectRequested)
						{
							if (status >= 0)  // Got Packet
							{
								data += status + " ";
								this._currentPacket.Packet.Append((byte)status);
								// Called after every byte so a malformed prefix is discarded and
								// the packet resyncs on the following bytes.
								this._currentPacket.Packet.ValidateAndReset();
								// Restarting the watch resets ElapsedMilliseconds, so the watchdog
								// interval is counted from this byte; the reception time is read
								// after it, not the previous gap.
								_watch.Restart();
								this._lastReception = _watch.ElapsedMilliseconds;
							}
							else if ((status == -1) && (ConnectionAttempts >= MaxConnectionAttempts)) // read timeout
							{
								//the size of the packet was not as expected.
								_logger.Debug(@"read unexpected number of bytes - closing connection " + this.BluetoothName + "  " + this.MacAddress);
								this.Close();
								return false;
							}
							else
							{
								_logger.Debug($"Attempt {ConnectionAttempts} to reconnect to  {this.BluetoothName}  {this.MacAddress}");
								// Incremented before the event so the handler reconnects with the
								// next attempt number. With the default maximum of 2, a first
								// failure raises the event with 2.
								this.ConnectionAttempts++;
								Thread.Sleep(this.ReconnectionSleepTimeMs);
								// The handler disposes this object and opens a new connection, so
								// the loop returns right after raising it.
								this.OnConnectionLost?.Invoke(this, this.ConnectionAttempts);
								return true;
							}
						}
						else
						{
							_logger.Debug(" Close connection requested : " + this.BluetoothName + "  " + this.MacAddress);
							this.Close();
							this.Dispose();
							return false;
						}
					}

					if (this._currentPacket.Packet.IsComplete)
					{
						this._logger.Trace(" Packets  completed : " +
							data + " " + this.BluetoothName + "  " + this.MacAddress);
						this._currentPacket.ReceiveComplete();
						// Packets from another source go to the first matching filter in
						// registration order, or else out as unrouted. Only packets from this
						// device's own address are consumed here.
						if (this._currentPacket.Packet.SourceAddress != Address)
						{
							bool handedOver = false;
							foreach (var filter in this._filters)
							{
								if (filter.Key.Apply(this._currentPacket.Packet))
								{
									filter.Value.ReceivePacket(this._currentPacket);
									handedOver = true;
									break;
								}
							}

							if (!handedOver)
							{
								UnroutedPacketReceived?.Invoke(this, new PacketReceivedEventArgs(this._currentPacket));
							}
						}
						else
						{
							this.ReceivePacket(this._currentPacket);
						}
					}
				}
			}
			catch (NullReferenceException ex)
			{
				_logger.Error("Exception on Receiver : " + ex.Message);
			}
			// Cleared on every exit so Close and the next poll never see a half-built packet.
			this._currentPacket = null;
			return true;
		}

		/// <summary>
		/// Stops the info and watchdog polls before closing the link, then the receiver. The status
		/// change event lets the enumerator remove this device from its lists.
		/// </summary>
		public override void Close()
		{
			this._currentPacket = null;
			if (this._poller != null && !this._poller.IsStopped)
			{
				this._poller.StopPollingNoWait();
			}
			if (this._watchPoller != null && !this._watchPoller.IsStopped)
			{
				this._watchPoller.StopPollingNoWait();
			}
			this.BluetoothConnection.Close();
			//  Stop the thread that is receiving
			if (this._pollerReceiver != null && !this._pollerReceiver.IsStopped)
			{
				this._pollerReceiver.StopPollingNoWait();
				this._watch.Stop();
			}
			base.ConnectionStatus = false;
			base.InvokeConnectionStatusChanged();
		}

		/// <summary>
		/// Unlike Close, this raises no status change event, so the enumerator's lists are not
		/// updated.
		/// </summary>
		public override void Dispose()
		{
			this._currentPacket = null;
			if (!this._poller.IsStopped)
			{
				this._poller.StopPollingNoWait();
			}
			if (!this._watchPoller.IsStopped)
			{
				this._watchPoller.StopPollingNoWait();
				this._watch.Stop();
			}

			this.BluetoothConnection.Close();

			//  Stop the thread that is receiving
			if (!this._pollerReceiver.IsStopped)
			{
				this._pollerReceiver.StopPollingNoWait();
			}
		}

		/// <summary>
		/// Method to request connection to a device from a list of available
		/// devices based on the type of device connection. Blocking method.
		/// </summary>
		/// <returns>Was connection successful.</returns>
		public override bool Open(params object[] args)
		{
			bool status = false;
			// The first argument is the address handed to the link's Open; a missing or null one
			// returns false without touching the link.
			if (args == null || args.Length < 1 || args[0] == null)
			{
				return status;
			}

			if (this.BluetoothConnection.Open(args[0]))
			{
				status = true;
			}

			return status;
		}

		public override bool Read(byte[] data)
		{
			throw new NotSupportedException();
		}

		public override void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver)
		{
			// Dictionary.Add throws if the same filter is registered twice.
			_filters.Add(filter, receiver);
		}

		public override bool Send(Packet data)
		{
			if (this.BluetoothConnection == null)
			{
				return false;
			}

			if (!this.BluetoothConnection.Connected)
			{
				return false;
			}

			_transmissionBuffer = data.GetCompletePortion();
			uint bytesWritten = BluetoothConnection.Send(this._transmissionBuffer.Array, (uint)this._transmissionBuffer.Count);
			// True only if every byte of the packet's complete portion was written in one call.
			return bytesWritten == this._transmissionBuffer.Count;
		}

		public override bool Send(byte[] data)
		{
			if (this.BluetoothConnection == null)
			{
				return false;
			}

			if (!this.BluetoothConnection.Connected)
			{
				return false;
			}

			uint bytesWritten = BluetoothConnection.Send(data, (uint)data.Length);
			return bytesWritten == data.Length;
		}

		public override void StartReceiver()
		{
			// The watch must start before the watchdog poll, or its first check measures from
			// zero.
			_watch.Start();
			this._poller.StartPolling();
			this._watchPoller.StartPolling();
			this._pollerReceiver.StartPolling();
		}

		public override void UnregisterFilter(IPacketFilter filter)
		{
			_filters.Remove(filter);
		}
	}
}
