/*
 * Keeps Bluetooth Classic devices connected by polling. A background poll runs
 * ConnectToAllDevices, which calls the abstract discovery (using Filter when it is set) and then
 * tries each device in a copy of AvailableDevices through StartConnection. StartConnection opens a
 * BTClassicDeviceConnectionCommon, requests device information and starts its receiver. Each
 * connection's status events keep ConnectedDevices current and raise the update events, and a lost
 * connection is disposed and handed back to StartConnection. Subclasses supply the adapter,
 * discovery and the low-level link.
 */
using Common.Logging;
using RenviRio.Communication;
using Common.Tools;
using Common.Tools.Background;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenviRio.Communication.BluetoothClassic
{
	public abstract class BTClassicDeviceEnumeratorBase : IBTClassicDeviceEnumerator, IDeviceEnumerator
	{
		#region Private Containers

		protected ILog _logger;

		/// <summary>
		/// The pause before retrying a failed open in StartConnection, defaulting to 5000 ms. It is
		/// taken while _lockAvailable is held, so other connects wait it out.
		/// </summary>
		private int ReconnectionSleepTimeMs { get; }
		/// <summary>
		/// Guards the snapshot loop of ConnectToAllDevices so overlapping polls do not connect the
		/// same list at once, and each StartConnection's check and connect, so a reconnect or a
		/// public connect cannot open a second connection to a device meanwhile.
		/// </summary>
		private readonly object _lockAvailable = new object();

		/// <summary>
		/// Runs ConnectToAllDevices every connectionTimeMs (default 4000 ms) once StartEnumeration
		/// starts it.
		/// </summary>
		private readonly IBackgroundPoll _poller;


		#endregion

		#region Events

		public event EventHandler<IList<BTClassicDeviceInfo>> AvailableDevicesUpdated;

		public event EventHandler<IList<IDeviceConnection>> ConnectedDevicesUpdated;

		public event EventHandler<IList<BTClassicDeviceConnectionCommon>> ConnectedBluetoothDevicesUpdated;

		#endregion

		#region Public Properties

		/// <summary>
		/// The connection-status handler adds and removes entries here, keyed by paired name and
		/// address together.
		/// </summary>
		public ConcurrentList<IDeviceConnection> ConnectedDevices { get; private set; }

		/// <summary>
		/// Mainly for encryption by slaves.
		/// </summary>
		public IDeviceConnection MainDeviceConnection { get; protected set; }

		public IBackgroundPollFactory BackgroundPollFactory { get; protected set; }

		/// <summary>
		/// A null or empty value discovers without a name filter; any other value goes to the
		/// filtered discovery overload.
		/// </summary>
		public string Filter { get; set; }

		public bool PollSlaves { get; set; }

		/// <summary>
		/// Holds connections whose first device-information request succeeded in StartConnection;
		/// the status handler removes them when they report disconnected.
		/// </summary>
		public ConcurrentList<BTClassicDeviceConnectionCommon> ConnectedBluetoothDevices { get; private set; }
		public ConcurrentList<BTClassicDeviceInfo> AvailableDevices { get; private set; }
		public ConcurrentList<BTClassicDeviceInfo> PairedDevices { get; private set; }

		#endregion Public Properties

		#region Constructor 

		protected BTClassicDeviceEnumeratorBase(ILogProvider logProvider, IBackgroundPollFactory backgroundPollFactory, int reconnectionSleepTimeMs = 5000, int connectionTimeMs = 4000)
		{
			_logger = logProvider.GetLogger<BTClassicDeviceEnumeratorBase>();
			BackgroundPollFactory = backgroundPollFactory;
			ReconnectionSleepTimeMs = reconnectionSleepTimeMs;
			_poller = backgroundPollFactory.GetNewBackgroundPoll(connectionTimeMs); // periodically tries to connect to available devices
			_poller.PollMethod = ConnectToAllDevices;
			ConnectedBluetoothDevices = new ConcurrentList<BTClassicDeviceConnectionCommon>();
			ConnectedDevices = new ConcurrentList<IDeviceConnection>();
			AvailableDevices = new ConcurrentList<BTClassicDeviceInfo>();
			PairedDevices = new ConcurrentList<BTClassicDeviceInfo>();
		}

		#endregion Constructor

		#region Public Methods public bool ConnectToDevice(BTClassicDeviceInfo btDevice)

		/// <summary>
		/// Returns false without connecting when Bluetooth is unsupported, when a connection with
		/// the same name and address already reports connected, or when both name and Id are empty.
		/// Discovery is cancelled before each attempt, and only an ArgumentNullException is caught.
		/// </summary>
		public bool ConnectToDevice(BTClassicDeviceInfo btDevice)
		{
			bool status = false;

			if (CheckBluetoothSupport())
			{
				var connectedDevice = ConnectedBluetoothDevices.Where(x => x.PairedDevice == btDevice.Name && x.PairedAddress == btDevice.Id && x.ConnectionStatus == true);
				if (!connectedDevice.Any())
				{
					CancelDiscovery();
					try
					{
						if (!string.IsNullOrEmpty(btDevice?.Name) || !string.IsNullOrEmpty(btDevice?.Id))
						{
							status = StartConnection(1, btDevice.Name, btDevice.Id);
						}
					}
					catch (ArgumentNullException ex)
					{
						this._logger.Error(" ConnectToDevice Error : " + ex.Message);
						return status;
					}
				}
				else
				{
					_logger.Error(" ConnectToDevice Already connected : " + btDevice.Name);
				}
			}

			return status;
		}

		/// <summary>
		/// Always returns true; enabling the adapter is left to the caller.
		/// </summary>
		public bool StartEnumeration()
		{
			_logger.Info("Start enumeration");
			// no sense in performing the first poll immediatelly because it won't be possible to detect the intial connection status
			_poller.StartPolling();
			return true;
		}

		#endregion Public Methods public bool ConnectToDevice(BTClassicDeviceInfo btDevice)

		#region Public Methods public void ConnectToAllDevices()

		/// <summary>
		/// As the poll method, it returns true in every case, even when Bluetooth is unsupported
		/// and nothing is tried.
		/// </summary>
		public bool ConnectToAllDevices()
		{
			if (CheckBluetoothSupport())
			{
				var connectedDevicesCount = 0;
				if (string.IsNullOrEmpty(Filter))
				{
					DiscoverBluetoothDevices();
				}
				else
				{
					DiscoverBluetoothDevices(Filter);
				}

				// StartConnection takes this same lock from inside the loop; Monitor locks are
				// re-entrant, so the same thread passes straight through.
				lock (_lockAvailable)
				{
					// A copy is iterated, so changes to the list during the slow connect attempts
					// do not disturb the loop.
					var devices = AvailableDevices.ToList();
					foreach (BTClassicDeviceInfo device in devices)
					{
						if (ConnectToDevice(device))
						{
							connectedDevicesCount++;
							_logger.Info("Device " + device.Name + " : Address " + device.Id + "  Connected");
						}
						else
						{
							_logger.Trace("Device " + device.Name + " : Address " + device.Id + "  Couldnt connect");
						}
					}
				}
			}
			return true;
		}

		#endregion Public Methods public void ConnectToAllDevices()

		#region Public Methods void DisconnectFromAllDevices()

		public void DisconnectFromAllDevices()
		{
			if (CheckBluetoothSupport())
			{
				// Works on a copy because closing a connection raises a status change whose
				// handler can remove it from ConnectedBluetoothDevices.
				var btDevices = ConnectedBluetoothDevices.ToList();
				foreach (BTClassicDeviceConnectionCommon btDevice in btDevices)
				{
					DisconnectDevice(btDevice);
					_logger.Info("Device " + btDevice.PairedDevice + " : Address " + btDevice.PairedAddress + "  Disconnected");
				}
			}
		}

		#endregion Public Methods void DisconnectFromAllDevices()

		#region Public Methods public void StopEnumeration()

		/// <summary>
		/// The poll is stopped first, so no new connection starts while the existing ones are being
		/// closed.
		/// </summary>
		public void StopEnumeration()
		{
			_logger.Info("Stop enumeration");
			Console.WriteLine("Stop enumeration");
			this._poller.StopPolling();
			DisconnectFromAllDevices();
		}

		#endregion Public Methods public void StopEnumeration()

		public void TriggerAvailableDevicesUpdated()
		{
			AvailableDevicesUpdated?.Invoke(this, AvailableDevices);
		}

		public void TriggerConnectedDevicesUpdated()
		{
			ConnectedDevicesUpdated?.Invoke(this, ConnectedDevices);
		}

		#region Public Methods public bool CheckBluetoothSupport() 

		public bool CheckBluetoothSupport()
		{
			if (!IsBluetoothSuported)
			{
				_logger.Trace("Bluetooth is not enabled or not supported in this device.");
				return false;
			}

			return true;
		}

		#endregion Public Methods public bool CheckBluetoothSupport()

		#region Public Methods public bool DisconnectDevice(string address)

		/// <summary>
		/// DisconnectRequested is set before Close, so a receiver still in its read loop closes and
		/// disposes the link instead of retrying. The method returns true even when nothing was
		/// closed.
		/// </summary>
		public bool DisconnectDevice(BTClassicDeviceConnectionCommon bluetoothCDevice)
		{
			if (CheckBluetoothSupport())
			{
				bluetoothCDevice.DisconnectRequested = true;
				bluetoothCDevice.Close();
				_logger.Trace("remove connected device : " + bluetoothCDevice.PairedAddress);
			}

			return true;
		}

		/// <summary>
		/// The whole method runs under _lockAvailable. Example with the default of 2 for
		/// MaxConnectionAttempts: attempt 1 fails to open, and since 1 &lt; 2 it sleeps, disposes
		/// the connection and recurses with 2. Attempt 2 fails, 2 &lt; 2 is false, so it
		/// disconnects and returns false.
		/// </summary>
		public bool StartConnection(short attemptNumber, string name, string address)
		{
			bool status = false;
			lock (_lockAvailable)
			{
				if (CheckBluetoothSupport())
				{
					_logger.Trace($" Attempt number {attemptNumber}");
					var findBTDevice = ConnectedBluetoothDevices.Where(x => x.PairedDevice == name && x.PairedAddress == address && x.ConnectionStatus == true).FirstOrDefault();
					if (findBTDevice == null)
					{
						var bluetoothCComm = this.CreateDeviceConnection();
						// This constructor keeps the connection's defaults: 2 attempts, a 500 ms
						// reconnect sleep, a 3000 ms info-request interval, a 6000 ms timeout and
						// slave polling on.
						findBTDevice = new BTClassicDeviceConnectionCommon(bluetoothCComm, BackgroundPollFactory, _logger) { PairedDevice = name, PairedAddress = address };
					}

					findBTDevice.ConnectionAttempts = attemptNumber;
					_logger.Trace($" Device : {name} {address} ");
					findBTDevice.ConnectionStatusChanged += BluetoothCDeviceConnectionCommon_ConnectionStatusChanged;
					findBTDevice.OnConnectionLost += BluetoothCDeviceConnectionCommon_OnConnectionLost;
					// The address is passed as args[0], and a null address makes Open return
					// false.
					if (findBTDevice.Open(address))
					{
						// The first device opened stays the main device while its link is open.
						if (MainDeviceConnection == null || !MainDeviceConnection.IsOpened)
						{
							MainDeviceConnection = findBTDevice;
						}
						_logger.Debug(address + " Request info");
						status = findBTDevice.RequestDeviceInformation(PollSlaves, true);
						_logger.Info($" Request  : {address} {status}");
						findBTDevice.StartReceiver();
						// Resetting the count to 1 gives the receiver's read-timeout rule its full
						// number of attempts again.
						findBTDevice.ConnectionAttempts = 1;
						// Only a successful first info request puts the device in the connected list;
						// an open link whose request failed is closed, so a later tick opens it afresh.
						if (status)
						{
							_logger.Info("Add connected device : " + findBTDevice.PairedAddress);
							ConnectedBluetoothDevices.Add(findBTDevice);
							ConnectedBluetoothDevicesUpdated?.Invoke(this, ConnectedBluetoothDevices);
						}
						else
						{
							DisconnectDevice(findBTDevice);
						}
					}
					else
					{
						_logger.Trace($" Couldnt Connect {attemptNumber}");
						if (attemptNumber < findBTDevice.MaxConnectionAttempts)
						{
							System.Threading.Thread.Sleep(ReconnectionSleepTimeMs);
							_logger.Trace($"Attemp {attemptNumber} to reconnect to  {name}  {address}");
							attemptNumber++;
							findBTDevice.Dispose();
							status = StartConnection(attemptNumber, name, address);
						}
						else
						{
							_logger.Trace(" The connection reached the maximum number of attempts ");
							DisconnectDevice(findBTDevice);
							status = false;
						}
					}
				}
			}

			return status;
		}

		/// <summary>
		/// The receiver raises this after incrementing the attempt count. Example: a link at
		/// attempt 1 fails a read, so the receiver raises 2 and the old connection is disposed.
		/// StartConnection(2, ...) then gets a single open, and if that fails, 2 &lt; 2 is false
		/// and it gives up.
		/// </summary>
		private void BluetoothCDeviceConnectionCommon_OnConnectionLost(object sender, short attemptNumber)
		{
			if (CheckBluetoothSupport())
			{
				BTClassicDeviceConnectionCommon device = (BTClassicDeviceConnectionCommon)sender;
				var name = device.PairedDevice;
				var address = device.PairedAddress;
				_logger.Debug(" Connection lost to : " + name + " " + address);
				device.Dispose();
				StartConnection(attemptNumber, name, address);
			}
		}

		/// <summary>
		/// A connect adds the device only if no entry matches it. A disconnect removes every match
		/// from both lists and always raises ConnectedBluetoothDevicesUpdated, while
		/// ConnectedDevicesUpdated fires only if ConnectedDevices changed. The casts expect each
		/// entry to be a BTClassicDeviceConnectionCommon.
		/// </summary>
		void BluetoothCDeviceConnectionCommon_ConnectionStatusChanged(object sender, bool connected)
		{
			var updated = false;

			/* add or remove device from the list of connected devices */
			if ((sender is BTClassicDeviceConnectionCommon device))
			{
				if (connected)
				{
					if (this.ConnectedDevices.Where(x => ((BTClassicDeviceConnectionCommon)x).PairedAddress == device.PairedAddress && ((BTClassicDeviceConnectionCommon)x).PairedDevice == device.PairedDevice).Count() <= 0)
					{
						this._logger.InfoFormat("Adding device " + DeviceConnection.GetDeviceConnectionString(device));
						this.ConnectedDevices.Add(device);
						updated = true;
					}
				}
				else
				{
					var connectedD = this.ConnectedDevices.Where(x => ((BTClassicDeviceConnectionCommon)x).PairedAddress == device.PairedAddress && ((BTClassicDeviceConnectionCommon)x).PairedDevice == device.PairedDevice).ToList();
					foreach (var d in connectedD)
					{
						this._logger.InfoFormat("Removing device Address: " + DeviceConnection.GetDeviceConnectionString(d));
						this.ConnectedDevices.Remove(d);
						updated = true;
					}
					var connectedBluetoothDevices = ConnectedBluetoothDevices.Where(x => x.PairedAddress == device.PairedAddress && x.PairedDevice == device.PairedDevice).ToList();

					foreach (var d in connectedBluetoothDevices)
					{
						ConnectedBluetoothDevices.Remove(d);
					}
					ConnectedBluetoothDevicesUpdated?.Invoke(this, ConnectedBluetoothDevices);
				}
				if (updated)
				{
					this.ConnectedDevicesUpdated?.Invoke(this, this.ConnectedDevices);
				}
			}
		}

		#endregion Public Methods public bool DisconnectDevice(string address)

		#region Abstract Methods  Methods 

		public abstract bool IsBluetoothSuported { get; }

		public abstract void CancelDiscovery();


		public abstract bool DisableDevice();

		public abstract void DiscoverBluetoothDevices();

		public abstract void DiscoverBluetoothDevices(string filter);

		public abstract bool EnableDevice();

		/// <summary>
		/// Supplies the link for a new connection; StartConnection asks for a fresh one each time
		/// it finds no connected entry.
		/// </summary>
		public abstract IBTClassicComm CreateDeviceConnection();

		#endregion Abstract Methods  Methods 
	}
}
