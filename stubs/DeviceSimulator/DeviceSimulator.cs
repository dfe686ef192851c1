// Stand-in for the embedded controllers (none on these machines): the simulator that serves them on loopback, usable in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using RenviRio.Parameters;
using RenviRio.Protocol;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// What the simulator serves. Every endpoint must be a loopback address; port 0 lets the system choose (the chosen
    /// ports are on <see cref="DeviceSimulator.TcpEndPoints"/> and <see cref="DeviceSimulator.J1939EndPoint"/>).
    /// </summary>
    public class DeviceSimulatorOptions
    {
        public const int DefaultTcpPort = 2000;

        public const int DefaultJ1939Port = 2900;

        /// <summary>
        /// One TCP controller listens on each endpoint.
        /// </summary>
        public List<IPEndPoint> TcpEndPoints { get; set; } = new List<IPEndPoint>
        {
            new IPEndPoint(IPAddress.Parse("127.0.0.1"), DefaultTcpPort),
            new IPEndPoint(IPAddress.Parse("127.0.0.2"), DefaultTcpPort),
        };

        /// <summary>
        /// RS-485 address of the slave answering behind the first TCP controller; 0 for none.
        /// </summary>
        public byte SlaveAddress { get; set; } = 1;

        /// <summary>
        /// Where the J1939 bus is served (connection string <c>tcp://ADDRESS:PORT</c>); null for no bus.
        /// </summary>
        public IPEndPoint J1939EndPoint { get; set; } = new IPEndPoint(IPAddress.Parse("127.0.0.1"), DefaultJ1939Port);

        /// <summary>
        /// The J1939 source address the controller node claims.
        /// </summary>
        public byte J1939NodeAddress { get; set; } = 0x80;

        /// <summary>
        /// Path of the application configuration JSON the parameters are taken from (read as AppConfigFactory reads it).
        /// </summary>
        public string ConfigPath { get; set; }

        /// <summary>
        /// The application configuration itself; used when no <see cref="ConfigPath"/> is given. With neither, the
        /// controllers know no parameters.
        /// </summary>
        public ApplicationConfiguration Config { get; set; }

        /// <summary>
        /// Folder holding the controllers' files, one subfolder per controller named by its serial number.
        /// </summary>
        public string FilesFolder { get; set; } = Path.Combine(Path.GetTempPath(), "DeviceSimulator");

        /// <summary>
        /// Receives one line per connection and event; null for none.
        /// </summary>
        public TextWriter Log { get; set; }
    }

    /// <summary>
    /// Simulated controllers on loopback speaking the controller protocol: one master per TCP endpoint (the first with
    /// an RS-485 slave behind it) and one controller node on the J1939 bus. Each controller has its own name and serial
    /// number, its parameters from the application configuration, its files in a folder of its own and its program
    /// memory.
    /// </summary>
    public class DeviceSimulator : IDisposable
    {
        private readonly DeviceSimulatorOptions _options;
        private readonly List<TcpControllerPort> _ports = new List<TcpControllerPort>();
        private readonly List<SimulatedController> _controllers = new List<SimulatedController>();
        private J1939Bus _bus;

        public DeviceSimulator(DeviceSimulatorOptions options)
        {
            _options = options ?? new DeviceSimulatorOptions();
        }

        /// <summary>
        /// Every simulated controller: the TCP masters in endpoint order, each followed by its slave, then the J1939 node.
        /// </summary>
        public IReadOnlyList<SimulatedController> Controllers => _controllers;

        /// <summary>
        /// The endpoints the TCP controllers listen on, in the order of the options.
        /// </summary>
        public IReadOnlyList<IPEndPoint> TcpEndPoints => _ports.Select(p => p.EndPoint).ToList();

        /// <summary>
        /// The endpoint the J1939 bus listens on, or null.
        /// </summary>
        public IPEndPoint J1939EndPoint => _bus?.EndPoint;

        /// <summary>
        /// The J1939 controller node, or null.
        /// </summary>
        public SimulatedController J1939Node { get; private set; }

        public void Start()
        {
            var endPoints = _options.TcpEndPoints.Concat(new[] { _options.J1939EndPoint }).Where(e => e != null);
            if (endPoints.Any(e => !IPAddress.IsLoopback(e.Address)))
            {
                throw new ArgumentException("The simulator listens on loopback addresses only");
            }

            var config = LoadConfig();
            var log = _options.Log;
            for (int i = 0; i < _options.TcpEndPoints.Count; i++)
            {
                char letter = (char)('A' + i % 26);
                var master = new SimulatedController($"SimController{letter}", $"SIM-TCP-{i + 1:D4}", 0, 0x00051000u + (uint)i,
                    HardwarePlatForm.Falcon, HardwareAccssories.Wifi | HardwareAccssories.Nand | HardwareAccssories.RtcBattery, log);
                _controllers.Add(master);
                if (i == 0 && _options.SlaveAddress != 0)
                {
                    var slave = new SimulatedController($"SimSlave{letter}{_options.SlaveAddress}", $"SIM-485-{_options.SlaveAddress:D4}",
                        _options.SlaveAddress, 0x00052000u, HardwarePlatForm.Merlin, HardwareAccssories.None, log);
                    master.AddSlave(slave);
                    _controllers.Add(slave);
                }
                _ports.Add(new TcpControllerPort(_options.TcpEndPoints[i], master, log));
            }

            if (_options.J1939EndPoint != null)
            {
                J1939Node = new SimulatedController("SimJ1939Node", "SIM-J1939-0001", 0, 0x00053000u, HardwarePlatForm.Oriole,
                    HardwareAccssories.Nand, log);
                _controllers.Add(J1939Node);
                _bus = new J1939Bus(_options.J1939EndPoint, J1939Node, _options.J1939NodeAddress, log);
            }

            foreach (var controller in _controllers)
            {
                controller.Configure(config, FindControllerIndex(config, controller), _options.FilesFolder);
                log?.WriteLine($"[{controller.Name}] serial {controller.SerialNumber}, {controller.ParameterCount} parameters, files in {controller.FilesFolder}");
            }

            try
            {
                foreach (var port in _ports)
                {
                    port.Start();
                }
                _bus?.Start();
            }
            catch
            {
                Stop();
                throw;
            }
        }

        public void Stop()
        {
            foreach (var port in _ports)
            {
                port.Stop();
            }
            _bus?.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private ApplicationConfiguration LoadConfig()
        {
            if (string.IsNullOrEmpty(_options.ConfigPath))
            {
                return _options.Config;
            }
            return JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(_options.ConfigPath));
        }

        /// <summary>
        /// The controller index the configuration's DeviceMaps give the controller, matched as the program's DeviceIndexer
        /// matches a device (first map whose identifier string, or else regex, matches); null when none does.
        /// </summary>
        private static uint? FindControllerIndex(ApplicationConfiguration config, SimulatedController controller)
        {
            foreach (var map in config?.DeviceMaps ?? new List<DeviceIndexMap>())
            {
                string identifier;
                switch (map.IdentifierType)
                {
                    case DeviceIdentifier.Address:
                        identifier = controller.Address.ToString();
                        break;
                    case DeviceIdentifier.DeviceName:
                        identifier = controller.Name;
                        break;
                    case DeviceIdentifier.SerialNumber:
                        identifier = controller.SerialNumber;
                        break;
                    case DeviceIdentifier.SoftwarePartNumber:
                        identifier = controller.PartNumber.ToString();
                        break;
                    default:
                        identifier = string.Empty;
                        break;
                }

                bool match = !string.IsNullOrEmpty(map.IdentifierString)
                    ? identifier == map.IdentifierString
                    : map.IdentifierRegex != null && Regex.IsMatch(identifier, map.IdentifierRegex);
                if (match)
                {
                    return map.ControllerIndex;
                }
            }
            return null;
        }
    }
}
