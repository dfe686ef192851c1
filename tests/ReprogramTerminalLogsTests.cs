/*
 * Exercises reprogramming, terminal access and event logs over HTTP against the WebFixture's
 * simulated devices. Reprogramming uploads a hex image as a multipart file, with fields naming the
 * target device, and then checks both the controller's program memory and the progress endpoint.
 * The terminal test checks which devices get a PuTTY address. The logs test starts a listener,
 * triggers an event by writing a parameter, and checks that lines are collected only while the
 * listener runs and can be filtered by time stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// Reprogramming, terminal access and the controllers' event logs over HTTP.
    /// </summary>
    [Collection(WebCollection.Name)]
    public class ReprogramTerminalLogsTests
    {
        private readonly WebFixture _web;

        public ReprogramTerminalLogsTests(WebFixture web)
        {
            _web = web;
        }

        private static Dictionary<string, string> Fields(string serial, string name)
        {
            // The serial, name and connection type select the device the upload is meant for.
            return new Dictionary<string, string> { ["SerialNumber"] = serial, ["DeviceName"] = name, ["ConnectionType"] = "TCP" };
        }

        [Fact]
        public void HexImageReachesTheControllerAndAnotherPlatformsFileErasesNothing()
        {
            Assert.True(_web.DevicesUp);
            var controller = _web.Simulator.Controllers.Single(c => c.SerialNumber == "SIM-TCP-0002");
            var image = Encoding.ASCII.GetBytes(ReprogrammingTests.Image);
            var fields = Fields("SIM-TCP-0002", "SimControllerB");
            // Progress is looked up by the device's Guid, as the fixture reports it.
            var progress = "api-v1/reprogram/progress?Guid=" + Uri.EscapeDataString((string)_web.Device("SIM-TCP-0002")["Guid"]);

            // SimControllerB is a Falcon, platform 1.
            var done = JObject.Parse(_web.PostFiles("/api-v1/reprogram", new Dictionary<string, byte[]> { ["p1app.hex"] = image }, fields).Body);
            Assert.True((bool)done["Success"]);
            Assert.Equal((uint)_web.Device("SIM-TCP-0002")["ControllerIndex"], (uint)done["ControllerIndex"]);
            // These are the first 20 bytes the image puts at 0x08000000, read straight from the
            // simulated program memory.
            var expected = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 0x10, 0x11, 0x12, 0x13 };
            Assert.Equal(expected, controller.ReadProgram(0x08000000, 20));
            var state = JObject.Parse(_web.Get(progress).Body);
            // A finished reprogram reports status 100 together with success.
            Assert.Equal((100, true), ((int)state["Status"], (bool)state["Success"]));
            Assert.StartsWith("Succeeded", (string)state["Message"]);

            // A file named for another platform is refused, progress then reports failure, and the
            // program memory still holds the earlier image.
            var refused = JObject.Parse(_web.PostFiles("/api-v1/reprogram", new Dictionary<string, byte[]> { ["p3app.hex"] = image }, fields).Body);
            Assert.False((bool)refused["Success"]);
            Assert.False((bool)JObject.Parse(_web.Get(progress).Body)["Success"]);
            Assert.Equal(expected, controller.ReadProgram(0x08000000, 20));

            // A request with the device fields but no file is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, _web.PostFiles("/api-v1/reprogram", new Dictionary<string, byte[]>(), fields).Status);
        }

        [Fact]
        public void TerminalAddressOnlyForAnExpectedTcpMaster()
        {
            Assert.True(_web.DevicesUp);
            // The expected TCP devices the service names: 127.0.0.2:2000 (App.config) and 127.0.0.1:2000.
            var master = JObject.Parse(_web.Post("/api-v1/terminal", _web.Device("SIM-TCP-0001")).Body);
            Assert.Equal((true, "127.0.0.1:2000"), ((bool)master["Success"], (string)master["PuttyAddress"]));

            // An RS-485 device and a J1939 device are both refused, with a null address.
            foreach (var serial in new[] { "SIM-485-0001", "SIM-J1939-0001" })
            {
                var other = JObject.Parse(_web.Post("/api-v1/terminal", _web.Device(serial)).Body);
                Assert.Equal((false, null), ((bool)other["Success"], (string)other["PuttyAddress"]));
            }
        }

        [Fact]
        public void EventLinesAreCollectedWhileTheListenerRuns()
        {
            Assert.True(_web.DevicesUp);
            // The start time is one second back, in the round-trip "o" format and URL-escaped, so
            // lines logged during the test fall after it.
            var since = DateTime.Now.AddSeconds(-1).ToString("o");
            var logs = "api-v1/logs/getlogs?DeviceName=SimControllerA&SerialNumber=SIM-TCP-0001&ConnectionType=TCP&TimeStamp=" + Uri.EscapeDataString(since);
            var setpoint = new[] { new { ParameterId = new { Id = 100, ControllerIndex = 0 }, Value = "0" } };
            try
            {
                // The listener must be started before the write; events raised earlier are not
                // collected.
                Assert.Equal(HttpStatusCode.OK, _web.Post("api-v1/logs/start", new { }).Status);
                _web.Post("/api-v1/parameters/set", setpoint);
                Assert.True(DeviceFixture.WaitUntil(() => JArray.Parse(_web.Get(logs).Body).Count > 0, 3000));
                // Exactly one line is expected for the single write to parameter 100, and it names
                // the parameter.
                var line = (string)Assert.Single(JArray.Parse(_web.Get(logs).Body))["Message"];
                Assert.Contains("100", line);
                var available = JArray.Parse(_web.Get("api-v1/logs/availablelogs").Body);
                Assert.Contains(available, d => (string)d["SerialNumber"] == "SIM-TCP-0001" && (string)d["DeviceName"] == "SimControllerA");
                // A time stamp a minute in the future returns nothing, so only lines after
                // TimeStamp are returned.
                Assert.Empty(JArray.Parse(_web.Get(logs.Replace(Uri.EscapeDataString(since), Uri.EscapeDataString(DateTime.Now.AddMinutes(1).ToString("o")))).Body));
                // A TimeStamp that does not parse as a date is answered with 400.
                Assert.Equal(HttpStatusCode.BadRequest, _web.Get(logs.Replace(Uri.EscapeDataString(since), "yesterday")).Status);
            }
            finally
            {
                _web.Post("api-v1/logs/stop", new { });
            }
            // After the listener stops, a second write adds no line. The fixed 500 ms wait gives a
            // late line time to appear before the count is checked.
            _web.Post("/api-v1/parameters/set", setpoint);
            System.Threading.Thread.Sleep(500);
            Assert.Single(JArray.Parse(_web.Get(logs).Body));
        }
    }
}
