// Stand-in for the Windows Bluetooth Classic stack (RenviRio.Communication.BluetoothClassic.Windows): the paired
// devices come from the appSettings key "BluetoothClassicPairedDevices" ("Name|MAC|host:port;..."), and each
// connection is a loopback TCP link to the device stand-in in place of an RFCOMM link. Compiled into the program,
// since it implements the program's own interfaces.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using Common.Tools;

namespace RenviRio.Communication.BluetoothClassic.Windows
{
    /// <summary>
    /// The paired devices of the configured list, reached over loopback TCP.
    /// </summary>
    public class BluetoothClassicAdapter : IBluetoothClassicAdapter
    {
        public const string PairedDevicesSetting = "BluetoothClassicPairedDevices";

        private readonly string _pairedDevices;
        private bool _enabled = true;

        public BluetoothClassicAdapter()
            : this(ConfigurationManager.AppSettings[PairedDevicesSetting])
        {
        }

        public BluetoothClassicAdapter(string pairedDevices)
        {
            _pairedDevices = pairedDevices ?? string.Empty;
        }

        public bool IsBluetoothSuported => _enabled;

        public List<BluetoothClassicDeviceInfo> GetAvailablePairedDevices()
        {
            return Paired().Select(x => new BluetoothClassicDeviceInfo { Name = x.Name, MacAddress = x.Mac, IsBound = true }).ToList();
        }

        public IBluetoothClassicConnection CreateBluetoothClassicConnection(ILogProvider logProvider)
        {
            return new LoopbackBluetoothConnection(this);
        }

        public bool EnableBluetooth()
        {
            _enabled = true;
            return true;
        }

        public bool DisableBluetooth()
        {
            _enabled = false;
            return true;
        }

        internal string EndpointOf(string mac)
        {
            return Paired().FirstOrDefault(x => x.Mac == mac).Endpoint;
        }

        private IEnumerable<(string Name, string Mac, string Endpoint)> Paired()
        {
            foreach (var entry in _pairedDevices.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var fields = entry.Split('|');
                if (fields.Length == 3)
                {
                    yield return (fields[0], fields[1], fields[2]);
                }
            }
        }
    }

    /// <summary>
    /// One link to a paired device: a TCP connection to its endpoint, read a byte at a time.
    /// </summary>
    public class LoopbackBluetoothConnection : IBluetoothClassicConnection
    {
        private const int ReceiveTimeoutMs = 10000;
        private readonly BluetoothClassicAdapter _adapter;
        private TcpClient _client;
        private NetworkStream _stream;

        public LoopbackBluetoothConnection(BluetoothClassicAdapter adapter)
        {
            _adapter = adapter;
        }

        public string BluetoothName { get; set; }

        public string MacAddress { get; set; }

        public bool Connected => _client?.Connected ?? false;

        /// <summary>
        /// Opens the link to the paired device whose MAC address is given.
        /// </summary>
        public bool Open(object args)
        {
            var endpoint = _adapter.EndpointOf(args as string);
            if (endpoint == null)
            {
                return false;
            }
            Close();
            try
            {
                var parts = endpoint.Split(':');
                _client = new TcpClient();
                _client.Connect(parts[0], int.Parse(parts[1]));
                _client.ReceiveTimeout = ReceiveTimeoutMs;
                _stream = _client.GetStream();
                return true;
            }
            catch (SocketException)
            {
                Close();
                return false;
            }
        }

        public void Close()
        {
            _stream?.Dispose();
            _client?.Dispose();
            _stream = null;
            _client = null;
        }

        /// <summary>
        /// The next byte, or -1 when none came within the timeout or the link is down.
        /// </summary>
        public short Receive()
        {
            try
            {
                var value = _stream?.ReadByte() ?? -1;
                return (short)value;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException)
            {
                return -1;
            }
        }

        public uint Send(byte[] buffer, uint size)
        {
            try
            {
                _stream.Write(buffer, 0, (int)size);
                return size;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is NullReferenceException)
            {
                return 0;
            }
        }
    }
}
