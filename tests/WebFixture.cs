using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common.Tools.Background;
using j1939PubSubClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenviRio.Communication;
using RenviRio.DeviceSimulation;
using RenviRio.Parameters;
using Serilog.Events;
using WindToolsService.Common;
using WindToolsWebService;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// The service built and started as GeneralService does it, from the shipped example configuration, against the
    /// device stand-in in-process, and reached over HTTP. Every port is picked free, so the configuration in the
    /// service's folder names the stand-in's TCP controllers. A ping every two seconds keeps device polling going, as
    /// the page does.
    /// </summary>
    public sealed class WebFixture : IDisposable
    {
        public const string ConfigName = "WindToolsExample";
        private readonly Timer _pinger;

        public WebFixture()
        {
            ConfigFolder = Path.Combine(Path.GetTempPath(), "WebTests-" + Guid.NewGuid().ToString("N"));
            FilePaths.CONFIG_FILES_PATH = Path.Combine(ConfigFolder, "config-files") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(FilePaths.CONFIG_FILES_PATH);
            var example = Path.Combine(AppContext.BaseDirectory, "config-files", ConfigName + "_V1.0.0.json");

            Simulator = new DeviceSimulator(new DeviceSimulatorOptions
            {
                TcpEndPoints = new List<IPEndPoint> { new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0), new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0) },
                J1939EndPoint = new IPEndPoint(IPAddress.Loopback, 0),
                ConfigPath = example,
                FilesFolder = Path.Combine(ConfigFolder, "device-files"),
            });
            Simulator.Start();
            var config = JObject.Parse(File.ReadAllText(example));
            config["ExpectedTcpDevices"] = JArray.FromObject(Simulator.TcpEndPoints.Select(e => new { Address = e.Address.ToString(), e.Port }));
            File.WriteAllText(Path.Combine(FilePaths.CONFIG_FILES_PATH, ConfigName + "_V1.0.0.json"), config.ToString());

            var serilog = SerilogProvider.Instance;
            serilog.LevelSwitch.MinimumLevel = LogEventLevel.Warning;
            var polls = new BackgroundThreadPollFactory();
            var bus = $"tcp://{Simulator.J1939EndPoint}";
            J1939Client = new j1939Client(serilog, polls, "WindTools", 30u, 10);
            J1939Client.Connect(bus, bus);
            J1939Client.SubscribeToPGNs(new uint[] { 60928u, 61184u });
            AppConfigFactory.GetAppConfigByConfigNameAndVersion(ConfigName, "1.0.0", out var appConfig);
            Factory = new WorkerFactory(serilog, new SocketFactory(PlatformSocketType.Linux), J1939Client, new DeviceFixture.NoSerialPorts(), null, appConfig, polls);
            Factory.GetParameterManager();
            // The configuration's TCP list replaces the factory's fixed one, as a configuration set does, with the
            // configuration read afresh as a set reads it.
            Factory.GetDeviceConnectionManager().StopTCP();
            AppConfigFactory.GetAppConfigByConfigNameAndVersion(ConfigName, "1.0.0", out var current);
            Factory.AppConfig = current;
            Factory.GetDeviceConnectionManager().StartTCP();

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseAddress = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            App = new NancyApp(BaseAddress, new VersionInfo { Title = "WindTools Service", Version = "test" }, Factory);
            App.Start();
            Client = new HttpClient { BaseAddress = new Uri(BaseAddress), Timeout = TimeSpan.FromSeconds(60) };
            _pinger = new Timer(_ => { if (Pinging) Client.GetAsync("api-v1/ping").Wait(); }, null, 0, 2000);
            DevicesUp = DeviceFixture.WaitUntil(() => Factory.GetDeviceConnectionManager().ConnectedDevices.Count == 4, 15000);
        }

        public string ConfigFolder { get; }

        public DeviceSimulator Simulator { get; }

        public j1939Client J1939Client { get; }

        public WorkerFactory Factory { get; }

        public NancyApp App { get; }

        public string BaseAddress { get; }

        public HttpClient Client { get; }

        public bool DevicesUp { get; }

        /// <summary>
        /// While false, the fixture stops pinging, as a closed page would.
        /// </summary>
        public volatile bool Pinging = true;

        public (HttpStatusCode Status, string Body) Get(string path)
        {
            var response = Client.GetAsync(path).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public (HttpStatusCode Status, string Body) Post(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = Client.PostAsync(path, content).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Posts files as a multipart form, with form fields beside them.
        /// </summary>
        public (HttpStatusCode Status, string Body) PostFiles(string path, IDictionary<string, byte[]> files, IDictionary<string, string> fields = null)
        {
            var content = new MultipartFormDataContent();
            foreach (var field in fields ?? new Dictionary<string, string>())
            {
                content.Add(new StringContent(field.Value), field.Key);
            }
            foreach (var file in files)
            {
                content.Add(new ByteArrayContent(file.Value), "file", file.Key);
            }
            var response = Client.PostAsync(path, content).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// The connected device with this serial number, as the devices route lists it.
        /// </summary>
        public JObject Device(string serialNumber)
        {
            return JArray.Parse(Get("api-v1/devices").Body).Cast<JObject>().First(x => (string)x["SerialNumber"] == serialNumber);
        }

        public void Dispose()
        {
            _pinger.Dispose();
            App.Stop();
            ((IBaseDeviceConnectionManager)Factory.GetDeviceConnectionManager()).Stop();
            Factory.GetParameterManager().GetSetEngine.Stop();
            J1939Client.Dispose();
            Simulator.Stop();
            Directory.Delete(ConfigFolder, true);
        }
    }

    /// <summary>
    /// The web tests share one running service; they run one after another.
    /// </summary>
    [CollectionDefinition(Name)]
    public class WebCollection : ICollectionFixture<WebFixture>
    {
        public const string Name = "Web";
    }
}
