/*
 * Exercises the service's device routes against the shared web fixture's simulator, and a second
 * service built around a simulated Bluetooth Classic adapter. Each web test reads the list from
 * api-v1/devices through a helper that keys it by serial number, then changes the simulator or the
 * service and waits for the list to settle. Tests that alter shared state (the managed device
 * list, a silenced controller, the fixture's pinging) restore it in a finally block and wait until
 * all four devices are listed again, because later tests in the same collection expect that. The
 * Bluetooth fixture wires its own WorkerFactory, Nancy app and HttpClient and tears them down in
 * reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Common.Tools.Background;
using j1939PubSubClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenviRio.Communication;
using RenviRio.Communication.BluetoothClassic;
using RenviRio.Communication.BluetoothClassic.Windows;
using RenviRio.DeviceSimulation;
using RenviRio.Parameters;
using WindToolsService.Common;
using WindToolsWebService;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// The devices routes of the running service: the list, the managed device list, polling kept going by pings.
    /// </summary>
    [Collection(WebCollection.Name)]
    public class DevicesTests
    {
        /// <summary>
        /// Kept in ordinal order, so it can be compared directly with the sorted keys of the device
        /// list.
        /// </summary>
        private static readonly string[] All = { "SIM-485-0001", "SIM-J1939-0001", "SIM-TCP-0001", "SIM-TCP-0002" };
        private readonly WebFixture _web;

        public DevicesTests(WebFixture web)
        {
            _web = web;
        }

        private Dictionary<string, JObject> Devices()
        {
            // Keys the parsed list by SerialNumber; ToDictionary throws if two entries share a
            // serial, so a duplicate listing fails the test here.
            return JArray.Parse(_web.Get("api-v1/devices").Body).Cast<JObject>().ToDictionary(d => (string)d["SerialNumber"]);
        }

        private bool Listed(params string[] serials)
        {
            // The keys are sorted before comparing, so callers must pass serials already in sorted
            // order, as All is.
            return Devices().Keys.OrderBy(s => s).SequenceEqual(serials);
        }

        [Fact]
        public void MastersSlaveAndJ1939NodeAreListedWithGuidAndIndex()
        {
            Assert.True(_web.DevicesUp);
            var devices = Devices();
            Assert.Equal(All, devices.Keys.OrderBy(s => s));
            // Indexes follow the order the controllers are expected to be numbered in: both TCP
            // masters first (0 and 1), then the RS-485 slave (2), then the J1939 node (3).
            Assert.Equal(new uint[] { 0, 1, 2, 3 }, new[] { "SIM-TCP-0001", "SIM-TCP-0002", "SIM-485-0001", "SIM-J1939-0001" }.Select(s => (uint)devices[s]["ControllerIndex"]));
            Assert.Equal("CAN", (string)devices["SIM-J1939-0001"]["ConnectionType"]);
            Assert.True((bool)devices["SIM-485-0001"]["IsSlave"]);
            // The Guid begins with device name, serial number and connection type run together,
            // and the slave's MasterGuid must equal its master's Guid.
            Assert.StartsWith("SimControllerASIM-TCP-0001TCP", (string)devices["SIM-TCP-0001"]["Guid"]);
            Assert.Equal((string)devices["SIM-TCP-0001"]["Guid"], (string)devices["SIM-485-0001"]["MasterGuid"]);

            // On Linux the worker factory gets no Bluetooth adapter.
            Assert.Equal("[]", _web.Get("api-v1/devices/available-bluetooth-classic-paired-devices").Body);
        }

        [Fact]
        public void ManagedListLimitsPollingAndInvalidOneIsRefused()
        {
            // Turning manual management on without giving any device lists is refused as a bad
            // request.
            Assert.Equal(HttpStatusCode.BadRequest, _web.Post("api-v1/update-devices", new { ManuallyManageDevices = true }).Status);
            // The simulator's real endpoints, as address and port pairs, are needed because the
            // ports are only known at run time.
            var endPoints = _web.Simulator.TcpEndPoints.Select(e => new { Address = e.Address.ToString(), e.Port }).ToList();
            try
            {
                // Skip(1) keeps only the second TCP controller, and 0x81 names a J1939 node other
                // than the simulator's one at 0x80.
                var managed = new { ManuallyManageDevices = true, TcpDevices = endPoints.Skip(1), J1939Devices = new[] { 0x81 } };
                Assert.Equal(HttpStatusCode.OK, _web.Post("api-v1/update-devices", managed).Status);
                Assert.True((bool)JObject.Parse(_web.Get("api-v1/update-devices/status").Body)["manuallyManageDevices"]);

                // TCP polls only the second controller; the node at 0x80 stays listed but is no longer asked.
                Thread.Sleep(1000);
                // Taken one second in, before the managed list has stopped the node's polling, so
                // a later equal value shows no new data came in.
                var nodeSeen = (DateTime)Devices()["SIM-J1939-0001"]["LastReceivedData"];
                Thread.Sleep(4500);
                // The failure message lists the serials actually present, to show which device did
                // or did not drop out.
                Assert.True(DeviceFixture.WaitUntil(() => Listed("SIM-J1939-0001", "SIM-TCP-0002"), 10000), string.Join(", ", Devices().Keys));
                Assert.Equal(nodeSeen, (DateTime)Devices()["SIM-J1939-0001"]["LastReceivedData"]);
            }
            finally
            {
                // Back to the configuration's list, as the configuration set left it.
                _web.Post("api-v1/update-devices", new { ManuallyManageDevices = true, TcpDevices = endPoints });
                // Restoring every endpoint with manual management still on must bring all four
                // devices back within 15 seconds.
                Assert.True(DeviceFixture.WaitUntil(() => Listed(All), 15000));
            }
        }

        [Fact]
        public void ControllerThatStopsAnsweringDropsOutAndComesBack()
        {
            var controller = _web.Simulator.Controllers.First(c => c.SerialNumber == "SIM-TCP-0002");
            try
            {
                // A silent controller stops answering, so the service must drop it from the list
                // within 15 seconds.
                controller.Silent = true;
                Assert.True(DeviceFixture.WaitUntil(() => !Devices().ContainsKey("SIM-TCP-0002"), 15000));
            }
            finally
            {
                controller.Silent = false;
                // Once it answers again, it must be listed again within 10 seconds.
                Assert.True(DeviceFixture.WaitUntil(() => Listed(All), 10000));
            }
        }

        [Fact]
        public void PollingStopsWithoutPingsAndComesBackAfterOne()
        {
            // A page polls a live value, here parameter 105 of controller 0.
            var controller = _web.Simulator.Controllers.First(c => c.SerialNumber == "SIM-TCP-0001");
            // The engine is taken before the test so the handler can be attached to it after the
            // devices come back.
            var engine = _web.Factory.GetParameterManager().GetSetEngine;
            var polled = false;
            // Sets a flag on any ParametersReadAndUpdated event; it is subscribed only after the
            // devices are listed again, so it sees only polling that resumed.
            EventHandler<ParametersReadAndUpdatedEventArgs> updated = (sender, e) => polled = true;
            // Starts a live poll of parameter 105 on controller 0 before pinging stops, so the
            // test shows that this poll resumes.
            _web.Post("api-v1/parameters/poll/get", new[] { new { ParameterId = new { Id = 105, ControllerIndex = 0 } } });
            try
            {
                // With the fixture's pings stopped, the service stops all polling and the device
                // list must empty within 20 seconds.
                _web.Pinging = false;
                Assert.True(DeviceFixture.WaitUntil(() => Devices().Count == 0, 20000));
            }
            finally
            {
                _web.Pinging = true;
                // One ping is enough to start the devices again.
                _web.Get("api-v1/ping");
                Assert.True(DeviceFixture.WaitUntil(() => Listed(All), 15000));

                // The live value is polled again with the devices.
                engine.ParametersReadAndUpdated += updated;
                // Changing the simulated value to 77 gives the resumed poll something new to read.
                controller.ChangeParameterValue(105, BitConverter.GetBytes((ushort)77));
                var pollingBack = DeviceFixture.WaitUntil(() => polled, 5000);
                engine.ParametersReadAndUpdated -= updated;
                _web.Post("api-v1/parameters/poll/stop", null);
                // The cleanup (unsubscribe, stop the poll, reset the value to zero) runs before
                // the assertion, so a failed assertion still leaves the state clean for other
                // tests.
                controller.ChangeParameterValue(105, new byte[2]);
                Assert.True(pollingBack);
            }
        }
    }

    /// <summary>
    /// A second service, built as GeneralService builds it off Unix: the Bluetooth Classic adapter stand-in handed to
    /// its WorkerFactory. Its simulator has one TCP controller, reached both over TCP and over the paired device's link
    /// (a second connection to the same port); a second paired device is one the configuration's BluetoothFilter
    /// leaves out.
    /// </summary>
    public sealed class BluetoothFixture : IDisposable
    {
        /// <summary>
        /// Unique per fixture instance, so the simulator's file folder never collides with another
        /// run and can be deleted whole on Dispose.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "BluetoothTests-" + Guid.NewGuid().ToString("N"));

        public BluetoothFixture()
        {
            var example = Path.Combine(AppContext.BaseDirectory, "config-files", WebFixture.ConfigName + "_V1.0.0.json");
            // Port 0 lets the operating system pick a free loopback port; the chosen endpoint is
            // read back after Start.
            Simulator = new DeviceSimulator(new DeviceSimulatorOptions
            {
                TcpEndPoints = new List<IPEndPoint> { new IPEndPoint(IPAddress.Loopback, 0) },
                SlaveAddress = 0,
                J1939EndPoint = null,
                ConfigPath = example,
                FilesFolder = _folder,
            });
            Simulator.Start();
            var controller = Simulator.TcpEndPoints[0];
            // Each paired device is written as name, MAC and endpoint separated by '|', with
            // devices separated by ';'; the first device points at the simulator's TCP endpoint,
            // so the Bluetooth link is a second connection to the same port.
            var adapter = new BluetoothClassicAdapter($"SimControllerA|00:1B:DC:00:00:01|{controller};Headset|00:1B:DC:00:00:02|127.0.0.1:9");
            // Reads the example configuration afresh on each call and points ExpectedTcpDevices at
            // the simulator's runtime endpoint, since the configured port cannot be known ahead of
            // time.
            ApplicationConfiguration Config()
            {
                var config = JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(example));
                config.ExpectedTcpDevices = new List<TcpDeviceConnectionInfo> { new TcpDeviceConnectionInfo { Address = controller.Address.ToString(), Port = (ushort)controller.Port } };
                return config;
            }

            var polls = new BackgroundThreadPollFactory();
            J1939Client = new j1939Client(SerilogProvider.Instance, polls, "WindToolsBT", 30u, 10);
            Factory = new WorkerFactory(SerilogProvider.Instance, new SocketFactory(PlatformSocketType.Linux), J1939Client, new DeviceFixture.NoSerialPorts(), adapter, Config(), polls);
            // The parameter manager is created first, then TCP is stopped, the configuration is
            // assigned again and TCP is started, so that the connection manager runs under this
            // configuration.
            Factory.GetParameterManager();
            Factory.GetDeviceConnectionManager().StopTCP();
            Factory.AppConfig = Config();
            Factory.GetDeviceConnectionManager().StartTCP();

            // Binding to port 0 and stopping again is used only to find a free port number for the
            // web app.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            App = new NancyApp(address, new VersionInfo { Title = "WindTools Service", Version = "test" }, Factory);
            App.Start();
            Client = new HttpClient { BaseAddress = new Uri(address), Timeout = TimeSpan.FromSeconds(60) };
        }

        public DeviceSimulator Simulator { get; }

        public j1939Client J1939Client { get; }

        public WorkerFactory Factory { get; }

        public NancyApp App { get; }

        public HttpClient Client { get; }

        public string Get(string path)
        {
            return Client.GetAsync(path).Result.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // Teardown runs from the outside in: the web app first so no request reaches a stopped
            // component, then the connection manager, the parameter engine, the J1939 client and
            // the simulator, and only then the folder the simulator wrote to.
            App.Stop();
            ((IBaseDeviceConnectionManager)Factory.GetDeviceConnectionManager()).Stop();
            Factory.GetParameterManager().GetSetEngine.Stop();
            J1939Client.Dispose();
            Simulator.Stop();
            Directory.Delete(_folder, true);
        }
    }

    public class BluetoothClassicTests : IClassFixture<BluetoothFixture>
    {
        private readonly BluetoothFixture _bt;

        public BluetoothClassicTests(BluetoothFixture bt)
        {
            _bt = bt;
        }

        private List<string> Devices()
        {
            // Each device becomes "ConnectionType SerialNumber" and the list is sorted, so a TCP
            // and a Bluetooth Classic link to the same controller show as two distinct entries.
            return JArray.Parse(_bt.Get("api-v1/devices")).Select(d => $"{d["ConnectionType"]} {d["SerialNumber"]}").OrderBy(s => s).ToList();
        }

        /// <summary>
        /// With no filter set, a pass while a device is connected still goes on to connect a paired device that comes
        /// into range, and the connected device is listed as matching.
        /// </summary>
        [Fact]
        public void EnumerationWithoutAFilterConnectsDevicesThatComeLater()
        {
            // Reserves a free port number and releases it, so the second paired device points at a
            // port that nothing listens on yet.
            var reserve = new TcpListener(IPAddress.Loopback, 0);
            reserve.Start();
            var port = ((IPEndPoint)reserve.LocalEndpoint).Port;
            reserve.Stop();
            var later = new TcpListener(IPAddress.Loopback, port);
            var adapter = new BluetoothClassicAdapter($"SimControllerA|00:1B:DC:00:00:01|{_bt.Simulator.TcpEndPoints[0]};Headset|00:1B:DC:00:00:02|127.0.0.1:{port}");
            // An enumerator of its own, separate from the fixture's factory, so this test controls
            // when the second device comes into range.
            var enumerator = new BTClassicDeviceEnumerator(adapter, SerilogProvider.Instance, new BackgroundThreadPollFactory(), new DateTimeWrapper(), 200, 6000);
            try
            {
                enumerator.StartEnumeration();
                // At first only SimControllerA can connect, because nothing is listening on the
                // Headset's port.
                Assert.True(DeviceFixture.WaitUntil(() => enumerator.ConnectedDevices.Count == 1, 5000));
                later.Start();

                // A pending connection on the newly started listener shows the enumerator went on
                // to try the Headset while SimControllerA stayed connected.
                Assert.True(DeviceFixture.WaitUntil(later.Pending, 3000));
                var connected = Assert.Single(enumerator.GetConnectedPairedDevices());
                Assert.Equal("SimControllerA", connected.Name);
                Assert.True(connected.MatchesFilter);
            }
            finally
            {
                enumerator.StopEnumeration();
                later.Stop();
            }
        }

        /// <summary>
        /// A paired device without a name is kept by a MAC filter next to a name filter, and compares unequal to null.
        /// </summary>
        [Fact]
        public void DeviceWithoutANameIsFilteredAndComparedWithNull()
        {
            var nameless = new BluetoothClassicDeviceInfo { MacAddress = "00:1B:DC:00:00:03" };
            var named = new BluetoothClassicDeviceInfo { Name = "SimControllerA", MacAddress = "00:1B:DC:00:00:01" };
            var filter = new BluetoothClassicConnectionFilter { NameStartsWith = new List<string> { "Sim" }, MacAddress = new List<string> { nameless.MacAddress } };

            // The input has the nameless device first, but the expected result lists the named
            // device first: it is kept by the name filter and the nameless one by the MAC filter.
            Assert.Equal(new[] { named, nameless }, filter.FilterDevices(new List<BluetoothClassicDeviceInfo> { nameless, named }));
            // Both operators are checked so that comparing a device whose Name is null against
            // null does not count it as null.
            Assert.False(nameless == null);
            Assert.True(nameless != null);
        }

        [Fact]
        public void PairedControllerIsListedFilteredAndComesUpWhenThePageOpens()
        {
            var paired = JArray.Parse(_bt.Get("api-v1/devices/available-bluetooth-classic-paired-devices"));
            // Only SimControllerA is returned; the Headset is the device the configuration's
            // filter leaves out.
            Assert.Equal("SimControllerA", (string)Assert.Single(paired)["Name"]);
            // The configuration's filter has reached the Bluetooth manager, which marks the match.
            Assert.True((bool)paired[0]["MatchesFilter"]);

            // The Bluetooth manager starts with the others when a page opens after enumeration stopped for want of pings.
            var tcpOnly = false;
            // The flag latches once only the TCP link is listed, and the wait then ends when the
            // list empties, which shows enumeration stopped for want of pings after that point and
            // did not just start late.
            Assert.True(DeviceFixture.WaitUntil(() =>
            {
                var devices = Devices();
                tcpOnly |= devices.SequenceEqual(new[] { "TCP SIM-TCP-0001" });
                return tcpOnly && devices.Count == 0;
            }, 30000));
            // Requesting the root path stands for a page opening, and the ping that follows must
            // start the Bluetooth manager along with the TCP connection.
            _bt.Get("");
            _bt.Get("api-v1/ping");
            Assert.True(DeviceFixture.WaitUntil(() => Devices().SequenceEqual(new[] { "BluetoothClassic SIM-TCP-0001", "TCP SIM-TCP-0001" }), 10000), string.Join(", ", Devices()));
        }
    }
}
