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
using Xunit;
using TcpDeviceConnectionInfo = RenviRio.Communication.TcpDeviceConnectionInfo;

namespace WindToolsService.Tests
{
    /// <summary>
    /// The simulator in-process, reached through the program's own connection managers (TCP master and slave, J1939) and
    /// parameter manager, built as 016 WorkerFactory builds them.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public DeviceFixture()
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "Data", "DeviceTestsConfig.json");
            FilesFolder = Path.Combine(Path.GetTempPath(), "DeviceTests-" + Guid.NewGuid().ToString("N"));
            Simulator = new DeviceSimulator(new DeviceSimulatorOptions
            {
                TcpEndPoints = new List<IPEndPoint> { new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0), new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0) },
                J1939EndPoint = new IPEndPoint(IPAddress.Loopback, 0),
                ConfigPath = configPath,
                FilesFolder = FilesFolder,
            });
            Simulator.Start();

            var expected = Simulator.TcpEndPoints
                .Select(e => new TcpDeviceConnectionInfo { Address = e.Address.ToString(), Port = (ushort)e.Port })
                .ToList();
            Tcp = new TcpDeviceConnectionManager(LogProvider, new SocketFactory(PlatformSocketType.Linux), expected, Polls, true, 500);

            var bus = $"tcp://{Simulator.J1939EndPoint}";
            J1939Client = new j1939Client(LogProvider, Polls, "DeviceTests", 1u, 10);
            J1939Client.Connect(bus, bus);
            J1939Client.SubscribeToPGNs(new uint[] { 60928u, 61184u });
            J1939 = new J1939DeviceConnectionManager(LogProvider, J1939Client, Polls);

            DevicesUp = WaitUntil(() => Tcp.ConnectedDevices.Count == 3 && J1939.ConnectedDevices.Count == 1, 10000);

            // The program's configuration: the simulator's, plus a parameter the controllers do not know.
            Config = JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(configPath));
            Config.Parameters.Add(new Parameter
            {
                Description = new ParameterDescriptor
                {
                    ParameterId = new ParameterId { Id = 999, ControllerIndex = 0 },
                    ParameterType = RenviRio.Parameters.ParameterType.Primitive,
                    ObjectType = typeof(int),
                },
            });
            Parameters = NewParameterManager(Tcp, Config);
        }

        public static ILogProvider LogProvider { get; } = new NoOpLogProvider();

        public static IBackgroundPollFactory Polls { get; } = new BackgroundThreadPollFactory();

        public DeviceSimulator Simulator { get; }

        public string FilesFolder { get; }

        public TcpDeviceConnectionManager Tcp { get; }

        public j1939Client J1939Client { get; }

        public J1939DeviceConnectionManager J1939 { get; }

        public bool DevicesUp { get; }

        public ApplicationConfiguration Config { get; }

        public ParameterManager Parameters { get; }

        public static ParameterManager NewParameterManager(IBaseDeviceConnectionManager connections, ApplicationConfiguration config)
        {
            var engine = new ParameterGetSetEngine(Polls, connections, config, new DeviceIndexer(config.DeviceMaps, LogProvider), LogProvider);
            return new ParameterManager(engine);
        }

        public void Dispose()
        {
            Tcp.Stop();
            J1939.Stop();
            J1939Client.Dispose();
            Simulator.Stop();
            Directory.Delete(FilesFolder, true);
        }

        private static bool WaitUntil(Func<bool> condition, int timeoutMs)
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

        private sealed class NoOpLogProvider : ILogProvider
        {
            public ILog GetLogger<T>() => new NoOpLogger();
        }
    }

    public class DeviceTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture _fixture;

        public DeviceTests(DeviceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void DevicesComeUpOverTcpMasterAndSlaveAndJ1939()
        {
            Assert.True(_fixture.DevicesUp);

            var tcp = _fixture.Tcp.ConnectedDevices.ToList();
            Assert.Equal(new[] { "SIM-485-0001", "SIM-TCP-0001", "SIM-TCP-0002" }, tcp.Select(d => d.DeviceInformation.SerialNumber).OrderBy(s => s));
            var slave = Assert.IsType<TcpSlaveDeviceConnection>(Assert.Single(tcp, d => d.IsSlave));
            Assert.Equal(1, slave.Address);
            Assert.Equal("SIM-TCP-0001", slave.MasterConnection.DeviceInformation.SerialNumber);
            Assert.True(slave.DeviceInformation.IsVerbose);

            var node = Assert.Single(_fixture.J1939.ConnectedDevices);
            Assert.Equal(DeviceConnectionType.CAN, node.ConnectionType);
            Assert.Equal("SimJ1939Node", node.DeviceInformation.DeviceName);
            Assert.Equal(HardwarePlatForm.Oriole, node.DeviceInformation.HardwarePlatform);
        }

        [Fact]
        public async Task ParameterSetThenReadReturnsTheNewValueOnMasterAndSlave()
        {
            Assert.True(_fixture.DevicesUp);
            var onMaster = new ParameterId { Id = 100, ControllerIndex = 0 };
            var onSlave = new ParameterId { Id = 100, ControllerIndex = 1 };

            var set = await _fixture.Parameters.SetRequestByString(new List<ParameterSetByStringRequest>
            {
                new ParameterSetByStringRequest { ParameterId = onMaster, ParameterValueString = "421" },
                new ParameterSetByStringRequest { ParameterId = onSlave, ParameterValueString = "-3.25" },
            }, 3000, 50);
            Assert.All(set, r => Assert.Equal(ParameterResultCode.Okay, r.ControllerResult));

            var read = await _fixture.Parameters.GetRequest(new List<ParameterId> { onMaster, onSlave }, 3000, 50);
            Assert.All(read, r => Assert.Equal(ParameterResultCode.Okay, r.ControllerResult));
            Assert.Equal((ushort)421, read[0].Value);
            Assert.Equal(-3.25, read[1].Value);
        }

        [Fact]
        public async Task ReadOfAnIdTheControllerDoesNotKnowReportsInvalidParameter()
        {
            Assert.True(_fixture.DevicesUp);

            var read = await _fixture.Parameters.GetRequest(new List<ParameterId> { new ParameterId { Id = 999, ControllerIndex = 0 } }, 3000, 50);

            Assert.Equal(ParameterResultCode.InvalidParameter, Assert.Single(read).ControllerResult);
        }

        [Fact]
        public async Task ReadWithNoDeviceConnectedTimesOut()
        {
            var none = new TcpDeviceConnectionManager(DeviceFixture.LogProvider, new SocketFactory(PlatformSocketType.Linux),
                new List<TcpDeviceConnectionInfo>(), DeviceFixture.Polls, true, 500);
            try
            {
                var parameters = DeviceFixture.NewParameterManager(none, _fixture.Config);

                var read = await parameters.GetRequest(new List<ParameterId> { new ParameterId { Id = 100, ControllerIndex = 0 } }, 500, 50);

                var result = Assert.Single(read);
                Assert.Null(result.ControllerResult);
                Assert.Equal(ParameterResult.ControllerTimeout, result.LocalResult);
            }
            finally
            {
                none.Stop();
            }
        }
    }
}
