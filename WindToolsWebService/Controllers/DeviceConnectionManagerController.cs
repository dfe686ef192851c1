/*
 * Exposes the connected devices to the web layer and looks up individual connections either by
 * identity or by index. It listens for connection updates from the connection manager and passes
 * each updated list to the device indexer, so indices exist for the models built in GetDevices and
 * for index lookups. It also forwards device management settings and returns paired Bluetooth
 * Classic devices filtered by the active app config.
 */
using System.Collections.Generic;
using System.Linq;
using RenviRio.Communication;
using RenviRio.Parameters;
using WindToolsService.Common;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
	public class DeviceConnectionManagerController : IDeviceConnectionManagerController
	{
		private IDeviceConnectionManager _deviceConnectionManager;
		private IDeviceIndexer _deviceIndexer;
		private Common.Logging.ILog _logger;
		private IWorkerFactory _workerFactory;

		public DeviceConnectionManagerController(IDeviceConnectionManager deviceConnectionManager, IDeviceIndexer deviceIndexer, IWorkerFactory workerFactory, Common.Tools.ILogProvider logProvider)
		{
			_logger = logProvider.GetLogger<DeviceConnectionManagerController>();

			_deviceConnectionManager = deviceConnectionManager;
			((IBaseDeviceConnectionManager)_deviceConnectionManager).ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;
			_deviceIndexer = deviceIndexer;
			_workerFactory = workerFactory;
		}

		private void DeviceConnectionManager_ConnectedDevicesUpdated(object sender, System.Collections.Generic.IList<IDeviceConnection> e)
		{
			_deviceIndexer.AddDevices(e.ToList());
		}

		/// <summary>
		/// One model is built per connected device, each carrying its index from the indexer.
		/// </summary>
		public List<DeviceConnectionModel> GetDevices()
		{
			List<DeviceConnectionModel> result = new List<DeviceConnectionModel>();

			foreach (IDeviceConnection deviceConnection in ((IBaseDeviceConnectionManager)_deviceConnectionManager).ConnectedDevices)
			{
				result.Add(DeviceConnectionModel.Create(deviceConnection, _deviceIndexer));
			}

			return result;
		}

		public IDeviceConnectionManager DeviceConnectionManager { get { return _deviceConnectionManager; } }

		/// <summary>
		/// A device matches only when its serial number, device name and connection type all equal
		/// the model's; a null serial or name is compared as "". The first match is returned, or
		/// null if there is none.
		/// </summary>
		public IDeviceConnection GetDeviceConnection(DeviceConnectionModel device)
		{
			IDeviceConnection result = null;

			//look for the device
			foreach (IDeviceConnection connection in ((IBaseDeviceConnectionManager)_deviceConnectionManager).ConnectedDevices)
			{
				if (connection.DeviceInformation.SerialNumber.Equals(device.SerialNumber ?? ""))
				{
					if (connection.DeviceInformation.DeviceName.Equals(device.DeviceName ?? ""))
					{
						if (connection.ConnectionType.Equals(device.ConnectionType))
						{
							result = connection;
							break;
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns the first connection whose indexer index equals controllerIndex, or null when
		/// none does.
		/// </summary>
		public IDeviceConnection GetDeviceConnection(uint controllerIndex)
		{
			IDeviceConnection device = null;

			//look for the device
			foreach (IDeviceConnection connection in ((IBaseDeviceConnectionManager)_deviceConnectionManager).ConnectedDevices)
			{
				if (_deviceIndexer.GetIndex(connection) == controllerIndex)
				{
					device = connection;
					break;
				}
			}

			return device;
		}

		public void UpdateManagedDeviceConnections(DeviceManagementModel deviceManagement)
		{
			_deviceConnectionManager.UpdateManagedDevices(deviceManagement.ManuallyManageDevices, deviceManagement.SerialDevices, deviceManagement.TcpDevices, deviceManagement.J1939Devices, deviceManagement.BluetoothClassicConnectionFilter);
		}

		/// <summary>
		/// Only the manual-management flag is filled in; the device lists in the returned model are
		/// left at their defaults.
		/// </summary>
		public DeviceManagementModel ManuallyManagingDevices
		{
			get
			{
				return new DeviceManagementModel()
				{
					ManuallyManageDevices = _deviceConnectionManager.ManuallyManagingDevices,
				};
			}
		}

		public IList<BluetoothClassicDeviceInfo> GetAvailableBluetoothClassicPairedDevices()
		{
			IList<BluetoothClassicDeviceInfo> pairedDevices = _deviceConnectionManager.GetAllPairedDevices();

			// Apply the Bluetooth Classic device filter from the app config
			BluetoothClassicConnectionFilter filter = _workerFactory.AppConfig.BluetoothFilter;

			// The filter is applied only when one is configured and reports valid filters. A null
			// filter makes the comparison false, and all paired devices are returned.
			if (filter?.HasValidFilters() == true)
			{
				pairedDevices = filter.FilterDevices(pairedDevices);
			}

			return pairedDevices;
		}
	}
}
