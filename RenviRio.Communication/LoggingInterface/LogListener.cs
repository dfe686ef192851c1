/*
 * Keeps an in-memory event log for each device by subscribing to the PacketReceived event of each
 * connection that the device connection manager reports. Start turns listening on and subscribes
 * the current connections. After that, each ConnectedDevicesUpdated call adds only connections not
 * yet in the listened set. Each DebugMessage packet a device sends about itself becomes a
 * timestamped line in the list keyed by its DeviceIdentifier. Stop unsubscribes every connection,
 * but the lines already collected stay readable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenviRio.Communication;
using RenviRio.Protocol;

namespace RenviRio.LoggingInterface
{
    /// <summary>
    /// Names one device whose event log is kept: its name, serial number and link type.
    /// </summary>
    public class DeviceIdentifier
    {
        public DeviceIdentifier(string deviceName, string serialNumber, DeviceConnectionType connectionType)
        {
            DeviceName = deviceName;
            SerialNumber = serialNumber;
            ConnectionType = connectionType;
        }

        public string DeviceName { get; }

        public string SerialNumber { get; }

        public DeviceConnectionType ConnectionType { get; }

        public override bool Equals(object obj)
        {
            // Value equality over all three fields, so a device that reconnects with the same
            // name, serial number and link type adds to its existing list instead of starting a
            // new one.
            return obj is DeviceIdentifier other && other.DeviceName == DeviceName && other.SerialNumber == SerialNumber && other.ConnectionType == ConnectionType;
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields as Equals, as the _logs dictionary key requires.
            return (DeviceName, SerialNumber, ConnectionType).GetHashCode();
        }
    }

    /// <summary>
    /// One event line a controller reported, with the time it arrived.
    /// </summary>
    public class DeviceLogEntry
    {
        public DateTime TimeStamp { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Collects the event lines the connected controllers report while it runs.
    /// </summary>
    public interface ILogListener
    {
        void Start();

        void Stop();

        List<DeviceIdentifier> GetDevicesWithAvailableLogs();

        List<DeviceLogEntry> GetLogsFromDevice(DeviceIdentifier device, DateTime from);
    }

    /// <summary>
    /// Listens to the DebugMessage packets of every connected device and keeps their lines per device.
    /// </summary>
    public class LogListener : ILogListener
    {
        private readonly IDeviceConnectionManager _deviceConnectionManager;
        /// <summary>
        /// One list per device. Lines are only ever added, never removed, and each list is locked
        /// on itself while it is read or written.
        /// </summary>
        private readonly ConcurrentDictionary<DeviceIdentifier, List<DeviceLogEntry>> _logs = new ConcurrentDictionary<DeviceIdentifier, List<DeviceLogEntry>>();
        /// <summary>
        /// Connections already subscribed, so each connection gets one handler however often it is
        /// reported.
        /// </summary>
        private readonly HashSet<IDeviceConnection> _listenedDevices = new HashSet<IDeviceConnection>();
        /// <summary>
        /// Guards _started and _listenedDevices together.
        /// </summary>
        private readonly object _lock = new object();
        private bool _started;

        public LogListener(IDeviceConnectionManager deviceConnectionManager)
        {
            _deviceConnectionManager = deviceConnectionManager;
        }

        public void Start()
        {
            lock (_lock)
            {
                // A second Start returns here, so handlers are not attached twice.
                if (_started)
                {
                    return;
                }
                _started = true;
            }
            _deviceConnectionManager.ConnectedDevicesUpdated += DeviceConnectionManager_ConnectedDevicesUpdated;
            // Subscribes the connections that already exist when Start runs; later ones arrive
            // through the update event.
            Listen(_deviceConnectionManager.ConnectedDevices.ToList());
        }

        public void Stop()
        {
            // Detaches from the manager before the set is emptied. Listen also checks _started, so
            // a late update adds nothing after this point.
            _deviceConnectionManager.ConnectedDevicesUpdated -= DeviceConnectionManager_ConnectedDevicesUpdated;
            lock (_lock)
            {
                _started = false;
                foreach (var device in _listenedDevices)
                {
                    device.PacketReceived -= Device_PacketReceived;
                }
                _listenedDevices.Clear();
            }
        }

        public List<DeviceIdentifier> GetDevicesWithAvailableLogs()
        {
            // Only devices with at least one line are listed.
            return _logs.Where(x => x.Value.Count > 0).Select(x => x.Key).ToList();
        }

        public List<DeviceLogEntry> GetLogsFromDevice(DeviceIdentifier device, DateTime from)
        {
            // A null or unknown device gives an empty list rather than an error.
            if (device == null || !_logs.TryGetValue(device, out var entries))
            {
                return new List<DeviceLogEntry>();
            }
            lock (entries)
            {
                // from is inclusive and is compared with local arrival times. The copy lets the
                // caller enumerate without holding the lock.
                return entries.Where(x => x.TimeStamp >= from).ToList();
            }
        }

        private void DeviceConnectionManager_ConnectedDevicesUpdated(object sender, IList<IDeviceConnection> devices)
        {
            Listen(devices.ToList());
        }

        private void Listen(List<IDeviceConnection> devices)
        {
            lock (_lock)
            {
                if (!_started)
                {
                    return;
                }
                // HashSet.Add returns false for a connection already present, so only new
                // connections pass. Connections the manager no longer lists stay subscribed until
                // Stop.
                foreach (var device in devices.Where(x => _listenedDevices.Add(x)))
                {
                    device.PacketReceived += Device_PacketReceived;
                }
            }
        }

        private void Device_PacketReceived(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            var packet = e.ReceivedPacket.Packet;
            // Skips other packet types and packets whose source is not this connection's own
            // address. Also skips connections whose device information is still unknown, since the
            // identifier needs the name and serial number.
            if (packet.Type != PacketType.DebugMessage || packet.SourceAddress != device.Address || device.DeviceInformation == null)
            {
                return;
            }
            var id = new DeviceIdentifier(device.DeviceInformation.DeviceName, device.DeviceInformation.SerialNumber, device.ConnectionType);
            // GetOrAdd hands every thread the same stored list for one identifier.
            var entries = _logs.GetOrAdd(id, _ => new List<DeviceLogEntry>());
            lock (entries)
            {
                // The payload is read as UTF-8 and trailing NUL, CR and LF characters are cut. For
                // example, "Fault 3\r\n\0" becomes "Fault 3", while any such characters in the
                // middle are kept.
                entries.Add(new DeviceLogEntry { TimeStamp = DateTime.Now, Message = Encoding.UTF8.GetString(packet.GetAllPayloadBytes()).TrimEnd('\0', '\r', '\n') });
            }
        }
    }
}
