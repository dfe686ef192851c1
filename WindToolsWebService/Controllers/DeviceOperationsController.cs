/*
 * Keeps one single-slot semaphore for each connected device plus one for bulk operations, and
 * hands out try-locks that never wait, so a device operation and a bulk operation cannot hold
 * their locks at the same time. The constructor creates a semaphore for each device the manager
 * already lists and subscribes to its connection updates. Each update adds semaphores for new
 * devices and drops those of devices that are gone, unless they are held. LockDevice and
 * LockBulkOperation each check the other kind of lock and take their own under the shared object
 * lock. Each successful lock call must be paired with its matching release.
 */
using RenviRio.Communication;
using Common.Tools;
using Common.Logging;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace WindToolsWebService.Controllers
{
    public class DeviceOperationsController : IDeviceOperationsController
    {
        private ILog _logger;
        /// <summary>
        /// Holds one semaphore with a single slot per device connection; CurrentCount 0 means the
        /// device is held.
        /// </summary>
        private ConcurrentDictionary<IDeviceConnection, SemaphoreSlim> _deviceLocks;
        private SemaphoreSlim _bulkOperationLock;
        /// <summary>
        /// Guards the update handler and both lock methods, so a check and the acquisition that
        /// follows it act as one step.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// DeviceOperationsController constructor
        /// </summary>
        /// <param name="deviceConnectionManager"></param>
        /// <param name="logProvider"></param>
        public DeviceOperationsController(IDeviceConnectionManager deviceConnectionManager, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<DeviceOperationsController>();
            _deviceLocks = new ConcurrentDictionary<IDeviceConnection, SemaphoreSlim>();

            foreach(var device in deviceConnectionManager.ConnectedDevices)
            {
                _deviceLocks.TryAdd(device, new SemaphoreSlim(1, 1));
            }

            _bulkOperationLock = new SemaphoreSlim(1, 1);
            deviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;
        }

        /// <summary>
        /// Runs on each connection update from the manager and brings the set of device semaphores
        /// in line with the list it is given.
        /// </summary>
        private void DeviceConnectionManager_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> e)
        {
            lock (_lock)
            {
                List<IDeviceConnection> connectedDevices = new List<IDeviceConnection>(e);
                // ConcurrentDictionary.Keys returns a snapshot, so entries can be removed inside
                // this loop.
                foreach (var device in _deviceLocks.Keys)
                {
                    // A disconnected device whose semaphore is held keeps its entry, so a later
                    // ReleaseDevice still finds it; the entry is dropped on a later update once it
                    // is free.
                    if ((!connectedDevices.Contains(device)) && (_deviceLocks[device].CurrentCount != 0))
                    {
                        _deviceLocks.TryRemove(device, out SemaphoreSlim semaphoreSlim);
                        semaphoreSlim.Dispose();
                    }
                }

                foreach (var device in connectedDevices)
                {
                    // TryAdd leaves existing entries alone, so a device that is still connected
                    // keeps its semaphore and any hold on it.
                    _deviceLocks.TryAdd(device, new SemaphoreSlim(1, 1));
                }
                _logger.Info($"Lock Count: {_deviceLocks.Keys.Count}");
            }
        }

        public bool IsDeviceLocked(IDeviceConnection device)
        {
            // The indexer throws KeyNotFoundException for a device that has no semaphore.
            return _deviceLocks[device].CurrentCount == 0;
        }

        public bool IsBulkOperationsLocked()
        {
            return _bulkOperationLock.CurrentCount == 0;
        }

        public Task<bool> LockDevice(IDeviceConnection device)
        {
            // A device cannot be locked while a bulk operation holds the bulk lock. The check and
            // the acquisition are made under the same lock as LockBulkOperation's, so the two
            // cannot both succeed at once.
            lock (_lock)
            {
                if ((_deviceLocks.ContainsKey(device)) && (!IsBulkOperationsLocked()))
                {
                    // WaitAsync(0) never waits: it returns true when the slot was free and is now
                    // taken, and false when the slot is already held.
                    return _deviceLocks[device].WaitAsync(0);
                }
                else
                {
                    return Task.FromResult(false);
                }
            }
        }

        public void ReleaseDevice(IDeviceConnection device)
        {
            if(_deviceLocks.ContainsKey(device))
            {
                // Release on a one-slot semaphore that is not held throws SemaphoreFullException,
                // so call this only after a successful LockDevice.
                _deviceLocks[device].Release();
            }
        }

        public Task<bool> LockBulkOperation()
        {
            lock (_lock)
            {
                // A bulk lock is granted only when no device semaphore is held.
                if (_deviceLocks.Any(x => x.Value.CurrentCount == 0) == false)
                {
                    return _bulkOperationLock.WaitAsync(0);
                }
                else
                {
                    return Task.FromResult(false);
                }
            }
        }

        public void ReleaseBulkOperation()
        {
            // Like ReleaseDevice, this throws when the bulk lock is not held, so call it only
            // after a successful LockBulkOperation.
            _bulkOperationLock.Release();
        }
    }
}
