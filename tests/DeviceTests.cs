/*
 * Runs the program's device and parameter classes against a DeviceSimulator hosted in the same
 * process. DeviceFixture starts the simulator on OS-assigned ports and connects a J1939 client to
 * it. It then builds the program's WorkerFactory, points the TCP side at the simulator's ports,
 * and records whether all four devices came up. One fixture instance is shared by every test class
 * in the "Device" collection. Its connection manager, indexer, parameter manager and configuration
 * therefore carry state from test to test, so tests that add event handlers remove them in finally
 * blocks. Other tests build their own enumerators, connection managers or engines over the same
 * simulator. The nested port classes stand in for serial hardware: one reaches a controller over
 * TCP, the other lists no ports at all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using Common.Logging.Simple;
using Common.Tools;
using Common.Tools.Background;
using j1939PubSubClient;
using Newtonsoft.Json;
using RenviRio.Communication;
using RenviRio.Communication.J1939;
using RenviRio.Communication.Wifi;
using RenviRio.DeviceSimulation;
using RenviRio.Parameters;
using RenviRio.Protocol;
using WindToolsService.Common;
using Xunit;
using TcpDeviceConnectionInfo = RenviRio.Communication.TcpDeviceConnectionInfo;

namespace WindToolsService.Tests
{
    /// <summary>
    /// The simulator in-process, reached through the program's own classes built by 016 WorkerFactory: its
    /// DeviceConnectionManager (TCP master and slave, J1939), device indexer and parameter manager. The factory first polls
    /// its fixed list (App.config puts the first address on loopback); the configuration then set through
    /// <see cref="WorkerFactory.AppConfig"/> points the TCP manager at the simulator's own ports.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public DeviceFixture()
        {
            var configPath = ConfigPath;
            // A folder unique to this fixture for the simulator's files; Dispose deletes it with
            // its contents.
            FilesFolder = Path.Combine(Path.GetTempPath(), "DeviceTests-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the OS choose free ports, and the ports actually bound are read back
            // from Simulator.TcpEndPoints and Simulator.J1939EndPoint after Start.
            Simulator = new DeviceSimulator(new DeviceSimulatorOptions
            {
                TcpEndPoints = new List<IPEndPoint> { new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0), new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0) },
                J1939EndPoint = new IPEndPoint(IPAddress.Loopback, 0),
                ConfigPath = configPath,
                FilesFolder = FilesFolder,
            });
            Simulator.Start();

            // The J1939 bus address comes from the simulator's bound endpoint, so it is only known
            // after Start.
            var bus = $"tcp://{Simulator.J1939EndPoint}";
            J1939Client = new j1939Client(LogProvider, Polls, "DeviceTests", 1u, 10);
            J1939Client.Connect(bus, bus);
            // Subscribes the client to the two PGNs it is to receive from the bus.
            J1939Client.SubscribeToPGNs(new uint[] { 60928u, 61184u });
            // NoSerialPorts keeps the factory from opening the host's serial ports, so the devices
            // come only over TCP and J1939.
            Factory = new WorkerFactory(LogProvider, new SocketFactory(PlatformSocketType.Linux), J1939Client, new NoSerialPorts(), null,
                LoadConfig(configPath), Polls);
            Connections = Factory.GetDeviceConnectionManager();
            Indexer = Factory.GetDeviceIndexer();
            Parameters = Factory.GetParameterManager();

            // The program's configuration: the simulator's, plus a parameter the controllers do not know.
            Config = LoadConfig(configPath);
            // Id 999 is in the program's configuration but unknown to the simulated controllers. A
            // read of it is therefore sent to the controller, which answers InvalidParameter, as
            // ReadOfAnIdTheControllerDoesNotKnowReportsInvalidParameter checks.
            Config.Parameters.Add(new Parameter
            {
                Description = new ParameterDescriptor
                {
                    ParameterId = new ParameterId { Id = 999, ControllerIndex = 0 },
                    ParameterType = RenviRio.Parameters.ParameterType.Primitive,
                    ObjectType = typeof(int),
                },
            });
            // Uses the simulator's bound endpoints, with each port cast to ushort, as the TCP
            // devices to connect to.
            Config.ExpectedTcpDevices = Simulator.TcpEndPoints
                .Select(e => new TcpDeviceConnectionInfo { Address = e.Address.ToString(), Port = (ushort)e.Port })
                .ToList();

            // Stopping waits out the first pass over the fixed list and closes what it found; started again, TCP polls the
            // configuration's list at once instead of after its 3 s period.
            Connections.StopTCP();
            Factory.AppConfig = Config;
            Connections.StartTCP();
            // Four devices are expected: three over TCP (two masters and a slave reached through
            // one of them) plus the J1939 node. Indexes 0 to 3 must also resolve. The result is
            // stored rather than asserted, so each test checks it and a timeout after 10 s fails
            // those tests instead of the fixture.
            DevicesUp = WaitUntil(() => Connections.ConnectedDevices.Count == 4 && Enumerable.Range(0, 4).All(i => Indexer.GetDevice((uint)i) != null), 10000);
        }

        /// <summary>
        /// Shared by the fixture and the tests; each logger it gives out discards everything.
        /// </summary>
        public static ILogProvider LogProvider { get; } = new NoOpLogProvider();

        internal static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "Data", "DeviceTestsConfig.json");

        /// <summary>
        /// The one poll factory used by the fixture and by the connections and engines the tests
        /// build themselves.
        /// </summary>
        public static IBackgroundPollFactory Polls { get; } = new BackgroundThreadPollFactory();

        public DeviceSimulator Simulator { get; }

        public string FilesFolder { get; }

        public j1939Client J1939Client { get; }

        public WorkerFactory Factory { get; }

        public IDeviceConnectionManager Connections { get; }

        public IDeviceIndexer Indexer { get; }

        public bool DevicesUp { get; }

        public ApplicationConfiguration Config { get; }

        public IParameterManager Parameters { get; }

        /// <summary>
        /// Builds a parameter manager over any connection manager, with its own DeviceIndexer made
        /// from the configuration's device maps. The fixture's factory is not involved.
        /// </summary>
        public static ParameterManager NewParameterManager(IBaseDeviceConnectionManager connections, ApplicationConfiguration config)
        {
            var engine = new ParameterGetSetEngine(Polls, connections, config, new DeviceIndexer(config.DeviceMaps, LogProvider), LogProvider);
            return new ParameterManager(engine);
        }

        /// <summary>
        /// The program's connections are stopped before the J1939 client and the simulator they
        /// talk to; the temporary folder goes last.
        /// </summary>
        public void Dispose()
        {
            Connections.Stop();
            J1939Client.Dispose();
            Simulator.Stop();
            Directory.Delete(FilesFolder, true);
        }

        /// <summary>
        /// Polls the condition every 50 ms and returns true as soon as it holds. Once more than
        /// timeoutMs has passed it returns false without checking again. Tests also assert a false
        /// result to show that something stays untrue for the whole period; a 500 ms wait makes
        /// about ten checks.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Each call reads and deserializes the file again, so every caller gets its own separate
        /// configuration object.
        /// </summary>
        internal static ApplicationConfiguration LoadConfig(string path)
        {
            return JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(path));
        }

        private sealed class NoOpLogProvider : ILogProvider
        {
            public ILog GetLogger<T>() => new NoOpLogger();
        }

        /// <summary>
        /// One serial port, /dev/ttyUSB0, whose line is a TCP link to a simulated controller.
        /// </summary>
        internal sealed class TcpSerialPorts : ISerialPortFactory
        {
            /// <summary>
            /// The simulated controller that every port made by this factory connects to.
            /// </summary>
            private readonly IPEndPoint _controller;

            public TcpSerialPorts(IPEndPoint controller)
            {
                _controller = controller;
            }

            /// <summary>
            /// Always lists the single port name, whether or not anything is connected.
            /// </summary>
            public List<string> AvailableSerialPorts => new List<string> { "/dev/ttyUSB0" };

            /// <summary>
            /// Each call returns a new, unopened port for the same controller; the log provider is
            /// not used.
            /// </summary>
            public ISerialPort GetSerialPort(ILogProvider logProvider) => new TcpSerialPort(_controller);
        }

        internal sealed class TcpSerialPort : ISerialPort
        {
            private readonly IPEndPoint _controller;
            /// <summary>
            /// Null until OpenPort and again after Close.
            /// </summary>
            private System.Net.Sockets.TcpClient _client;

            public TcpSerialPort(IPEndPoint controller)
            {
                _controller = controller;
            }

            /// <summary>
            /// False before the first OpenPort and after Close, since the client is then null.
            /// </summary>
            public bool IsOpen => _client?.Connected ?? false;

            /// <summary>
            /// The number of bytes already received on the socket, or 0 when the port is not open.
            /// </summary>
            public int BytesToRead => IsOpen ? _client.Available : 0;

            /// <summary>
            /// The port name and baud rate are ignored: opening makes a new TCP connection to the
            /// controller.
            /// </summary>
            public void OpenPort(string portName, int baudRate = 115200)
            {
                _client = new System.Net.Sockets.TcpClient();
                _client.Connect(_controller);
            }

            /// <summary>
            /// Safe to call more than once, because the client is disposed only when present and
            /// then cleared.
            /// </summary>
            public void Close()
            {
                _client?.Dispose();
                _client = null;
            }

            /// <summary>
            /// Reads at most size bytes from the connection's stream and returns how many arrived.
            /// </summary>
            public int Receive(byte[] buffer, int size) => _client.GetStream().Read(buffer, 0, size);

            /// <summary>
            /// Writes the whole buffer before returning its size as the number of bytes sent.
            /// </summary>
            public int Send(byte[] buffer, int size)
            {
                _client.GetStream().Write(buffer, 0, size);
                return size;
            }

            public void Dispose() => Close();
        }

        /// <summary>
        /// No serial ports: the program's own factory would open the host's /dev/ttyS* ports.
        /// </summary>
        internal sealed class NoSerialPorts : ISerialPortFactory
        {
            /// <summary>
            /// A new empty list on each call, so an enumeration over it finds no port.
            /// </summary>
            public List<string> AvailableSerialPorts => new List<string>();

            /// <summary>
            /// Returns no port at all.
            /// </summary>
            public ISerialPort GetSerialPort(ILogProvider logProvider) => null;
        }
    }

    /// <summary>
    /// The test classes sharing one simulator; they run one after another.
    /// </summary>
    [CollectionDefinition(Name)]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
        /// <summary>
        /// The name ties this definition to the [Collection] attribute on the test classes.
        /// </summary>
        public const string Name = "Device";
    }

    [Collection(DeviceCollection.Name)]
    public class DeviceTests
    {
        private readonly DeviceFixture _fixture;

        public DeviceTests(DeviceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void DevicesComeUpOverTcpMasterAndSlaveAndJ1939()
        {
            // If the devices did not all come up, the failure message lists the serial numbers
            // that did connect; the ?. covers a device with no information yet.
            Assert.True(_fixture.DevicesUp, string.Join(", ", _fixture.Connections.ConnectedDevices.Select(d => d.DeviceInformation?.SerialNumber)));

            var tcp = _fixture.Connections.ConnectedDevices.Where(d => d.ConnectionType == DeviceConnectionType.TCP).ToList();
            // Sorted so the comparison does not depend on the order in which the connections were
            // made.
            Assert.Equal(new[] { "SIM-485-0001", "SIM-TCP-0001", "SIM-TCP-0002" }, tcp.Select(d => d.DeviceInformation.SerialNumber).OrderBy(s => s));
            // Exactly one TCP device may be a slave, and it has to be a TcpSlaveDeviceConnection.
            var slave = Assert.IsType<TcpSlaveDeviceConnection>(Assert.Single(tcp, d => d.IsSlave));
            Assert.Equal(1, slave.Address);
            Assert.Equal("SIM-TCP-0001", slave.MasterConnection.DeviceInformation.SerialNumber);
            Assert.True(slave.DeviceInformation.IsVerbose);

            // Exactly one device is connected over CAN, the simulator's J1939 node.
            var node = Assert.Single(_fixture.Connections.ConnectedDevices, d => d.ConnectionType == DeviceConnectionType.CAN);
            Assert.Equal("SimJ1939Node", node.DeviceInformation.DeviceName);
            Assert.Equal(HardwarePlatForm.Oriole, node.DeviceInformation.HardwarePlatform);
        }

        /// <summary>
        /// A device-information reply that is being handled while the J1939 devices are closed does not connect the
        /// closed node again (it would stay listed beside the node's next connection), and neither does the node's
        /// answer to the claim request of a pass that was running at the close; the next pass connects it again.
        /// </summary>
        [Fact]
        public void J1939NodeClosedStaysClosedUntilTheNextPass()
        {
            // A separate enumerator on the fixture's J1939 client, so closing its devices leaves
            // the fixture's own connections alone.
            var enumerator = new J1939DeviceEnumerator(DeviceFixture.LogProvider, _fixture.J1939Client);
            enumerator.StartEnumeration();
            Assert.True(DeviceFixture.WaitUntil(() => enumerator.ConnectedDevices.Count == 1, 5000));
            var node = enumerator.ConnectedDevices[0];
            // The close is prepared but not started, so that the handler can start it at a chosen
            // moment.
            var close = new Thread(enumerator.CloseDevices);
            node.PacketReceived += (device, e) =>
            {
                var type = e.ReceivedPacket.Packet.Type;
                // Only the first device-information reply after the thread is prepared starts the
                // close, since the thread leaves Unstarted once started. The handler then waits up
                // to 500 ms for it, so the close runs while that reply is still being handled.
                if (close.ThreadState == System.Threading.ThreadState.Unstarted && (type == PacketType.DeviceInfoResponse || type == PacketType.DeviceInfoVerboseResponse))
                {
                    close.Start();
                    close.Join(500);
                }
            };

            // A new pass makes the node send device information again, which fires the handler
            // above.
            enumerator.StartEnumeration();

            Assert.True(DeviceFixture.WaitUntil(() => close.ThreadState == System.Threading.ThreadState.Stopped, 5000));
            // For 500 ms the node must neither report itself connected nor reappear in the
            // enumerator's list.
            Assert.False(DeviceFixture.WaitUntil(() => node.ConnectionStatus || enumerator.ConnectedDevices.Contains(node), 500));

            // Asks every node on the bus to claim its address. The node's answer must not connect
            // it either, because no pass of this enumerator is running.
            _fixture.J1939Client.TxMessage(j1939PubSubClient.Common.J1939.GetClaimAddressRequest());
            Assert.False(DeviceFixture.WaitUntil(() => enumerator.ConnectedDevices.Count > 0, 1000));
            // Only a new pass brings the node back as one connected device.
            enumerator.StartEnumeration();
            Assert.True(DeviceFixture.WaitUntil(() => enumerator.ConnectedDevices.Count == 1, 5000));
        }

        [Fact]
        public async Task ParameterSetThenReadReturnsTheNewValueOnMasterAndSlave()
        {
            Assert.True(_fixture.DevicesUp);
            // The same id 100 on controller indexes 0 and 1, which the test's name takes to be the
            // master and the slave.
            var onMaster = new ParameterId { Id = 100, ControllerIndex = 0 };
            var onSlave = new ParameterId { Id = 100, ControllerIndex = 1 };

            var set = await _fixture.Parameters.SetRequestByString(new List<ParameterSetByStringRequest>
            {
                new ParameterSetByStringRequest { ParameterId = onMaster, ParameterValueString = "421" },
                new ParameterSetByStringRequest { ParameterId = onSlave, ParameterValueString = "-3.25" },
            }, 3000, 50);
            // Every request in the list must be acknowledged by its controller.
            Assert.All(set, r => Assert.Equal(ParameterResultCode.Okay, r.ControllerResult));

            var read = await _fixture.Parameters.GetRequest(new List<ParameterId> { onMaster, onSlave }, 3000, 50);
            Assert.All(read, r => Assert.Equal(ParameterResultCode.Okay, r.ControllerResult));
            // Results come back in request order. The value types follow the configuration: the
            // master's parameter reads as a ushort and the slave's as a double.
            Assert.Equal((ushort)421, read[0].Value);
            Assert.Equal(-3.25, read[1].Value);
        }

        [Fact]
        public async Task ReadOfAnIdTheControllerDoesNotKnowReportsInvalidParameter()
        {
            Assert.True(_fixture.DevicesUp);

            // Id 999 was added to the configuration by the fixture, so the request reaches
            // controller 0, which does not know it.
            var read = await _fixture.Parameters.GetRequest(new List<ParameterId> { new ParameterId { Id = 999, ControllerIndex = 0 } }, 3000, 50);

            Assert.Equal(ParameterResultCode.InvalidParameter, Assert.Single(read).ControllerResult);
        }

        [Fact]
        public void LookUpTakesNoOtherControllerOfTheSameSoftwareVersion()
        {
            Assert.True(_fixture.DevicesUp);
            var known = _fixture.Indexer.GetDevice(0).DeviceInformation;
            // The device differs from controller 0 only in its name and serial number; part
            // number, software version, platform and revision are all copied.
            var absent = new DeviceInfo(known.PartNumber, known.ApplicationSoftwareVersion, "SimControllerC", "SIM-TCP-0009", known.HardwarePlatform, known.HardwareRevision);

            // Null shows that a lookup does not settle for another connected controller that
            // shares the software version.
            Assert.Null(_fixture.Connections.GetDeviceConnection(absent));
        }

        [Fact]
        public void MapsPassedBackToTheIndexerStayInUse()
        {
            Assert.True(_fixture.DevicesUp);
            // Maps index 5 to the serial number "SIM-TCP-0002".
            var maps = new List<DeviceIndexMap> { new DeviceIndexMap { IdentifierType = DeviceIdentifier.SerialNumber, ControllerIndex = 5, IdentifierString = "SIM-TCP-0002" } };
            var indexer = new DeviceIndexer(maps, DeviceFixture.LogProvider);

            // The same list instance given to the constructor is passed back, and index 5 must
            // still resolve afterwards.
            indexer.UpdateIndexNameMaps(maps, _fixture.Connections.ConnectedDevices.ToList());

            Assert.Equal("SIM-TCP-0002", indexer.GetDevice(5)?.DeviceInformation.SerialNumber);
        }

        /// <summary>
        /// Each socket wrapper waits on its own connect: one refused at the same moment does not fail another.
        /// </summary>
        [Fact]
        public void SocketsConnectingAtOnceEachReportTheirOwnOutcome()
        {
            // A listener on an OS-chosen loopback port; it never accepts, but the OS completes
            // connections to it.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            var refused = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            refused.Start();
            var ports = new[] { ((IPEndPoint)listener.LocalEndpoint).Port, ((IPEndPoint)refused.LocalEndpoint).Port };
            // Stopping the second listener right after binding frees its port, so connects to it
            // are refused.
            refused.Stop();
            var factory = new SocketFactory(PlatformSocketType.Linux);
            try
            {
                // Ten rounds of 16 sockets. Even-numbered sockets connect to the listening port
                // and odd ones to the refused port.
                for (var round = 0; round < 10; round++)
                {
                    var sockets = Enumerable.Range(0, 16).Select(_ => factory.GetTcpSocket(DeviceFixture.LogProvider)).ToList();
                    // The barrier releases all 16 threads at once, so the connects happen at the
                    // same moment.
                    var start = new Barrier(sockets.Count);
                    var threads = sockets.Select((socket, i) => new Thread(() =>
                    {
                        start.SignalAndWait();
                        socket.ConnectIP("127.0.0.1", (ushort)ports[i % 2]);
                    })).ToList();
                    threads.ForEach(t => t.Start());
                    threads.ForEach(t => t.Join());

                    // Expected pattern: true, false, true, false and so on. Each socket must
                    // report only its own outcome, whatever its neighbours got.
                    Assert.Equal(Enumerable.Range(0, 16).Select(i => i % 2 == 0), sockets.Select(s => s.Connected));
                    sockets.ForEach(s => s.Close());
                }
            }
            finally
            {
                // Stopped in finally, so the port is released even when a round fails.
                listener.Stop();
            }
        }

        [Fact]
        public void SerialPortNotOpenReadsAndWritesNothing()
        {
            // The wrapper is never opened.
            var port = new SerialPortWrapper(DeviceFixture.LogProvider);

            // With no open port, both calls return 0 instead of moving any bytes.
            Assert.Equal(0, port.Receive(new byte[1], 1));
            Assert.Equal(0, port.Send(new byte[1], 1));
        }

        /// <summary>
        /// Disposing a TCP or serial connection that was not closed first closes its link.
        /// </summary>
        [Fact]
        public void ConnectionsDisposedWithoutCloseReleaseTheirLinks()
        {
            // Both connections below go to the same simulated controller: one directly over TCP,
            // one through a TcpSerialPort.
            var controller = _fixture.Simulator.TcpEndPoints[1];
            var tcp = new TcpDeviceConnection(DeviceFixture.LogProvider, new SocketFactory(PlatformSocketType.Linux), DeviceFixture.Polls,
                controller.Address.ToString(), (ushort)controller.Port, null, new DateTimeWrapper());
            var serial = new RenviRio.Communication.Serial.SerialDeviceConnection(new DeviceFixture.TcpSerialPort(controller), "/dev/ttyUSB0",
                DeviceFixture.Polls.GetNewBackgroundPoll(1), DeviceFixture.LogProvider, new DateTimeWrapper(), null);
            foreach (var connection in new DeviceConnection[] { tcp, serial })
            {
                // The using block disposes the connection without Close being called, while its
                // receiver is running.
                using (connection)
                {
                    Assert.True(connection.Open());
                    connection.StartReceiver();
                }

                // Disposing alone must have closed the link.
                Assert.False(connection.IsOpened);
            }
        }

        /// <summary>
        /// At the filter's device limit a pass revisits the ports of the connected masters, with a slave listed beside them.
        /// </summary>
        [Fact]
        public void SerialPassAtTheDeviceLimitWithASlaveListed()
        {
            // The serial enumerator's only port leads over TCP to the first simulated controller.
            var enumerator = new RenviRio.Communication.Serial.SerialDeviceEnumerator(DeviceFixture.LogProvider,
                new DeviceFixture.TcpSerialPorts(_fixture.Simulator.TcpEndPoints[0]), true, DeviceFixture.Polls)
            {
                Filter = new SerialConnectionFilter { MaxDeviceCount = 1 },
            };
            try
            {
                enumerator.StartEnumeration();
                // Two devices are expected, the master and the slave listed beside it.
                Assert.True(DeviceFixture.WaitUntil(() => enumerator.ConnectedDevices.Count == 2, 5000));

                // A second pass, run while already at the limit, must still report success.
                Assert.True(enumerator.StartEnumeration());
            }
            finally
            {
                // Closed in finally, so these connections do not stay open for later tests on the
                // shared simulator.
                enumerator.CloseDevices();
            }
        }

        /// <summary>
        /// A set result for an id outside the configuration is still reported, and a bulk set naming such an id sends
        /// the rest and lets single writes through again.
        /// </summary>
        [Fact]
        public void IdOutsideTheConfigurationInASetResultOrABulkSet()
        {
            Assert.True(_fixture.DevicesUp);
            var engine = _fixture.Parameters.GetSetEngine;
            var results = new List<ParameterSetResult>();
            // The event can come on another thread, so the list is only touched under its own
            // lock.
            EventHandler<SetParameterEventArgs> handler = (sender, e) => { lock (results) results.AddRange(e.SetResults); };
            engine.ParameterSetResult += handler;
            try
            {
                // The set packet is built by hand and sent straight to controller 0, so the engine
                // never asked for id 998, which is outside the configuration.
                var device = _fixture.Indexer.GetDevice(0);
                var formatter = new ParameterSetFormatter();
                formatter.CreatePacket(device.Address);
                formatter.Add(998, new byte[] { 1, 0 });
                formatter.CompletePacket();
                device.Send(formatter.Packet);
                // The controller's answer must still come through, reported with no ParameterId
                // and InvalidParameter as its code.
                Assert.True(DeviceFixture.WaitUntil(() => { lock (results) return results.Any(r => r.ParameterId is null && r.Code == ParameterResultCode.InvalidParameter); }, 3000));

                // A bulk set whose list names id 998, which the configuration does not have.
                engine.PrepareForBulkSet();
                engine.CompleteBulkSet(new List<ParameterId> { new ParameterId { Id = 998, ControllerIndex = 0 } });
                // A single write through the ordinary path, made after the bulk set.
                _fixture.Parameters.SetRequestByStringWithoutBulkSet(new List<ParameterSetByStringRequest>
                {
                    new ParameterSetByStringRequest { ParameterId = new ParameterId { Id = 100, ControllerIndex = 0 }, ParameterValueString = "77" },
                });
                // The write must reach controller SIM-TCP-0001 and leave the bytes of ushort 77
                // there, compared in host byte order.
                Assert.True(DeviceFixture.WaitUntil(() => _fixture.Simulator.Controllers.First(c => c.SerialNumber == "SIM-TCP-0001").GetParameterValue(100).SequenceEqual(BitConverter.GetBytes((ushort)77)), 3000));
            }
            finally
            {
                // Removed in finally so the shared engine does not keep this handler for later
                // tests.
                engine.ParameterSetResult -= handler;
            }
        }

        [Fact]
        public void GetRequestMadeWhileAnotherIsReportedIsReportedToo()
        {
            Assert.True(_fixture.DevicesUp);
            // The fixture's own engine; the handler is removed in finally for the same reason.
            var engine = _fixture.Parameters.GetSetEngine;
            var reports = new List<int>();
            EventHandler<ParametersGetRequestCompleteEventArgs> handler = (sender, e) =>
            {
                lock (reports)
                {
                    reports.Add(e.Parameters.Count);
                    // Only the first report starts a new request, so the handler does not keep
                    // asking forever.
                    if (reports.Count > 1) return;
                }
                // An id outside the configuration gives an empty request, complete at once.
                engine.RequestParametersGet(new List<ParameterId> { new ParameterId { Id = 998, ControllerIndex = 0 } });
            };
            // The first completion, for id 100, issues a second request from inside the handler.
            engine.ParametersGetRequestComplete += handler;
            try
            {
                engine.RequestParametersGet(new List<ParameterId> { new ParameterId { Id = 100, ControllerIndex = 0 } });
                // A report with zero parameters shows that the request made inside the handler was
                // reported as well.
                Assert.True(DeviceFixture.WaitUntil(() => { lock (reports) return reports.Contains(0); }, 3000));
            }
            finally
            {
                engine.ParametersGetRequestComplete -= handler;
            }
        }

        /// <summary>
        /// A controller that connects after the engine is built has a change of its information (here a serial number)
        /// mapped again by the indexer.
        /// </summary>
        [Fact]
        public void DeviceConnectedLaterHasItsInformationUpdatesMapped()
        {
            var second = _fixture.Simulator.TcpEndPoints[1];
            // A separate manager for the second simulated controller only, so the engine built
            // below sees that device arrive after its own construction.
            var tcp = new TcpDeviceConnectionManager(DeviceFixture.LogProvider, new SocketFactory(PlatformSocketType.Linux),
                new List<TcpDeviceConnectionInfo> { new TcpDeviceConnectionInfo { Address = second.Address.ToString(), Port = (ushort)second.Port } },
                DeviceFixture.Polls, false, 500);
            try
            {
                var indexer = new SerialsSeenIndexer();
                // The engine is not kept; it is built only to register with this manager and to
                // hand new devices to the recording indexer.
                new ParameterGetSetEngine(DeviceFixture.Polls, tcp, DeviceFixture.LoadConfig(DeviceFixture.ConfigPath), indexer, DeviceFixture.LogProvider);
                Assert.True(DeviceFixture.WaitUntil(() => indexer.Serials.Contains("SIM-TCP-0002"), 5000));

                // A device-information payload of RevisionCLength zero bytes, with only the serial
                // number written in at its offset.
                var payload = new byte[DeviceInfoUnpacker.RevisionCLength];
                System.Text.Encoding.ASCII.GetBytes("SIM-TCP-0009").CopyTo(payload, DeviceInfoUnpacker.SerialNumberOffset);
                // Sized for the header, the payload and the CRC. The header is addressed to the
                // connected device, the length is updated, and then the CRC is applied over the
                // finished packet.
                var packet = new Packet(PacketType.DeviceInfoResponse, Packet.HeaderSize + payload.Length + Packet.CrcLength);
                packet.InitializeHeader(tcp.ConnectedDevices[0].Address);
                packet.Append(payload);
                packet.UpdateLength();
                PacketCrc.ApplyCrc(packet);
                // Fed in as if it had arrived from the controller.
                tcp.ConnectedDevices[0].ReceivePacket(new ReceivedPacket(packet));

                // Checked with no wait, so the new serial number must be recorded before
                // ReceivePacket returns.
                Assert.Contains("SIM-TCP-0009", indexer.Serials);
            }
            finally
            {
                tcp.Stop();
            }
        }

        /// <summary>
        /// Notes the serial numbers of the devices it is given.
        /// </summary>
        private sealed class SerialsSeenIndexer : IDeviceIndexer
        {
            /// <summary>
            /// Handles all the real indexing; the class around it only notes serial numbers first.
            /// </summary>
            private readonly DeviceIndexer _indexer = new DeviceIndexer(new List<DeviceIndexMap>(), DeviceFixture.LogProvider);

            /// <summary>
            /// Filled from connection threads, hence a concurrent bag; a serial number seen again
            /// is added again.
            /// </summary>
            public System.Collections.Concurrent.ConcurrentBag<string> Serials { get; } = new System.Collections.Concurrent.ConcurrentBag<string>();

            public void AddDevices(List<IDeviceConnection> devices)
            {
                devices.ForEach(d => Serials.Add(d.DeviceInformation.SerialNumber));
                _indexer.AddDevices(devices);
            }

            public uint GetIndex(IDeviceConnection device) => _indexer.GetIndex(device);

            public IDeviceConnection GetDevice(uint index) => _indexer.GetDevice(index);

            public void UpdateIndexNameMaps(List<DeviceIndexMap> indexNameMaps, List<IDeviceConnection> connectedDevices) => _indexer.UpdateIndexNameMaps(indexNameMaps, connectedDevices);
        }

        [Fact]
        public async Task ReadWithNoDeviceConnectedTimesOut()
        {
            // A manager with no devices to connect to.
            var none = new TcpDeviceConnectionManager(DeviceFixture.LogProvider, new SocketFactory(PlatformSocketType.Linux),
                new List<TcpDeviceConnectionInfo>(), DeviceFixture.Polls, true, 500);
            try
            {
                var parameters = DeviceFixture.NewParameterManager(none, _fixture.Config);

                // No controller can answer, so the request should run out after 500 ms.
                var read = await parameters.GetRequest(new List<ParameterId> { new ParameterId { Id = 100, ControllerIndex = 0 } }, 500, 50);

                var result = Assert.Single(read);
                // There is no controller result at all, only the local timeout.
                Assert.Null(result.ControllerResult);
                Assert.Equal(ParameterResult.ControllerTimeout, result.LocalResult);

                // A parameter of the configuration replaced can still be set; it no longer reaches the engine.
                var old = DeviceFixture.LoadConfig(DeviceFixture.ConfigPath);
                // The old configuration is set first and then replaced, so its parameters no
                // longer belong to the current configuration.
                parameters.AppConfig = old;
                parameters.AppConfig = DeviceFixture.LoadConfig(DeviceFixture.ConfigPath);
                Assert.Equal(ParameterResult.Success, old.Parameters[0].SetObject((ushort)5));
            }
            finally
            {
                none.Stop();
            }
        }
    }
}
