/*
 * Exercises the parameters HTTP API through the WebFixture shared by WebCollection, using two
 * simulated TCP controllers. Requests are anonymous objects carrying a ParameterId (Id and
 * ControllerIndex) and an optional Value. Post requires status 200 and parses the reply as a JSON
 * array of per-parameter results. Tests confirm what reached a device by reading the simulated
 * controller's stored bytes directly. Because every test in the collection shares these
 * controllers, each test ends by writing Defaults in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenviRio.DeviceSimulation;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// Parameters over HTTP: read, write, live-data polling, export and import, on both simulated controllers and
    /// with every parameter kind of the example configuration (100 UInt16 0..3000, 101 Int32 with 2 decimals -100..100,
    /// 102 string, 103 boolean, 104 byte of allowed values 0..2, 105 read-only live data with 1 decimal).
    /// </summary>
    [Collection(WebCollection.Name)]
    public class ParametersTests
    {
        /// <summary>
        /// The fixture belongs to the collection, so its simulator and service stay alive across
        /// all these tests.
        /// </summary>
        private readonly WebFixture _web;

        public ParametersTests(WebFixture web)
        {
            _web = web;
        }

        /// <summary>
        /// Value defaults to null, which is the form used for reads and polls.
        /// </summary>
        private static object P(uint id, uint controller, object value = null)
        {
            return new { ParameterId = new { Id = id, ControllerIndex = controller }, Value = value };
        }

        private static object[] Values(uint controller, ushort setpoint, double gain, string name, bool enabled, byte mode)
        {
            return new[] { P(100, controller, setpoint), P(101, controller, gain), P(102, controller, name), P(103, controller, enabled), P(104, controller, mode) };
        }

        /// <summary>
        /// Defaults holds zero, an empty string and false for parameters 100 to 104 on both
        /// controller 0 and controller 1.
        /// </summary>
        private static readonly object[] Defaults = Values(0, 0, 0, "", false, 0).Concat(Values(1, 0, 0, "", false, 0)).ToArray();

        private SimulatedController Controller(uint index)
        {
            // Controller index 0 maps to serial SIM-TCP-0001 and index 1 to SIM-TCP-0002. First
            // throws if no such device exists.
            return _web.Simulator.Controllers.First(c => c.SerialNumber == "SIM-TCP-000" + (index + 1));
        }

        private JArray Post(string path, object body)
        {
            var answer = _web.Post(path, body);
            // The reply body is passed as the failure message, so a refused request shows the
            // service's reason.
            Assert.True(answer.Status == HttpStatusCode.OK, answer.Body);
            return JArray.Parse(answer.Body);
        }

        [Fact]
        public void SetThenGetReturnsTheNewValuesOnBothControllers()
        {
            Assert.True(_web.DevicesUp);
            try
            {
                foreach (uint controller in new uint[] { 0, 1 })
                {
                    // The values depend on the controller, so a write to the wrong one shows up.
                    // Controller 1 gets 1201, -13.5 and "Site1".
                    var values = Values(controller, (ushort)(1200 + controller), -12.5 - controller, "Site" + controller, true, 2);
                    var set = Post("api-v1/parameters/set", values);
                    Assert.All(set, r => Assert.Equal("Okay", (string)r["ControllerResult"]));
                    // The simulator stores the raw little-endian ushort, which proves the write
                    // reached the device and was not just cached.
                    Assert.Equal(BitConverter.GetBytes((ushort)(1200 + controller)), Controller(controller).GetParameterValue(100));

                    var get = Post("api-v1/parameters/get", values);
                    Assert.All(get, r => Assert.Equal("Okay", (string)r["ControllerResult"]));
                    // Json.NET gives JSON integers as long, hence 1200L and 2L. Parameter 101
                    // comes back as a double because it is scaled.
                    Assert.Equal(new object[] { 1200L + controller, -12.5 - controller, "Site" + controller, true, 2L }, get.Select(r => ((JValue)r["Value"]).Value));
                }
            }
            finally
            {
                Post("api-v1/parameters/set", Defaults);
            }
        }

        [Theory]
        [InlineData(100u, "3001", "ParameterSetInvalidValue")]
        [InlineData(100u, "-1", "ParameterOverflowException")]
        [InlineData(100u, "12.5", "ParameterFormatException")]
        [InlineData(101u, "100.01", "ParameterSetInvalidValue")]
        [InlineData(103u, "maybe", "ParameterFormatException")]
        [InlineData(104u, "3", "ParameterSetInvalidValue")]
        public void ValueOutOfRangeOrOfTheWrongTypeIsRefusedBeforeAnythingIsSent(uint id, string value, string refusal)
        {
            // A valid value in the same request is not written either.
            var set = Post("api-v1/parameters/set", new[] { P(102, 1, "Unsent"), P(id, 1, value) });
            // Results come back in request order. The valid string is locally a Success, yet the
            // refusal of its neighbour stops the whole request.
            Assert.Equal(new[] { "Success", refusal }, set.Select(r => (string)r["LocalResult"]));
            // A null ControllerResult on both entries means nothing was sent to the controller.
            Assert.All(set, r => Assert.Equal(JTokenType.Null, r["ControllerResult"].Type));
            // Parameter 102 on controller 1 is still the empty string written by Defaults.
            Assert.Empty(Controller(1).GetParameterValue(102));
        }

        [Fact]
        public void PollGetFollowsTheDeviceAndPollSetValuesWrites()
        {
            var windSpeeds = new[] { P(105, 0), P(105, 1) };
            try
            {
                // Parameter 105 has one decimal, so raw 123 reads as 12.3 and raw 45 as 4.5.
                Controller(0).ChangeParameterValue(105, BitConverter.GetBytes((ushort)123));
                Controller(1).ChangeParameterValue(105, BitConverter.GetBytes((ushort)45));
                // Polling runs asynchronously, so the test retries for up to 5000 ms until both
                // values appear.
                Assert.True(DeviceFixture.WaitUntil(() =>
                    Post("api-v1/parameters/poll/get", windSpeeds).Select(r => ((JValue)r["Value"]).Value).SequenceEqual(new object[] { 12.3, 4.5 }), 5000));
                // Only controller 1 changes here, showing that the poll picks up a later device
                // change rather than keeping its first reading.
                Controller(1).ChangeParameterValue(105, BitConverter.GetBytes((ushort)46));
                Assert.True(DeviceFixture.WaitUntil(() => (double)Post("api-v1/parameters/poll/get", windSpeeds)[1]["Value"] == 4.6, 5000));

                // One value that cannot be parsed gives an empty result, and neither write is
                // queued.
                Assert.Empty(Post("api-v1/parameters/poll/set-values", new[] { P(100, 1, 777), P(103, 1, "maybe") }));
                var written = Post("api-v1/parameters/poll/set-values", new[] { P(100, 1, 777), P(103, 1, true) });
                Assert.Equal(new[] { "Success", "Success" }, written.Select(r => (string)r["LocalResult"]));
                // The polled write reaches the device asynchronously, hence the wait. The boolean
                // true is then stored as the single byte 1.
                Assert.True(DeviceFixture.WaitUntil(() => BitConverter.ToUInt16(Controller(1).GetParameterValue(100)) == 777, 3000));
                Assert.Equal(new byte[] { 1 }, Controller(1).GetParameterValue(103));
            }
            finally
            {
                // Polling is stopped and 105 is reset to two zero bytes so that later tests do not
                // see a running poll or stale live data.
                Assert.Equal(HttpStatusCode.OK, _web.Post("api-v1/parameters/poll/stop", null).Status);
                Controller(0).ChangeParameterValue(105, new byte[2]);
                Controller(1).ChangeParameterValue(105, new byte[2]);
                Post("api-v1/parameters/set", Defaults);
            }
        }

        [Fact]
        public void ExportReadsTheDeviceAndTheFileIsDownloaded()
        {
            var values = Values(1, 0, 0, "", false, 0);
            try
            {
                // Values are changed directly in the simulator, so the export must read them from
                // the device rather than from earlier requests.
                Controller(1).ChangeParameterValue(100, BitConverter.GetBytes((ushort)2500));
                Controller(1).ChangeParameterValue(102, Encoding.UTF8.GetBytes("Exported"));
                var export = _web.Post("api-v1/parameters/export", values);
                Assert.Equal(HttpStatusCode.OK, export.Status);
                // Export returns only a download key; the file itself is fetched by a GET to the
                // files route with that key.
                var key = (string)JObject.Parse(export.Body)["DownloadFile"]["DownloadKey"];

                var download = _web.Get("api-v1/files/download/" + key);
                Assert.Equal(HttpStatusCode.OK, download.Status);
                var file = JArray.Parse(download.Body);
                // The file's values are typed like a get reply: long for integers, double 0.0 for
                // the scaled 101, then the string, the bool and a long.
                Assert.Equal(new object[] { 2500L, 0.0, "Exported", false, 0L }, file.Select(r => ((JValue)r["Value"]).Value));
                Assert.Equal(1u, (uint)file[0]["ParameterId"]["ControllerIndex"]);
            }
            finally
            {
                Post("api-v1/parameters/set", Defaults);
            }
        }

        [Fact]
        public void ImportWritesTheFileAndRefusesUnknownParametersAndEmptyLists()
        {
            // Import posts the JSON list as a multipart file named values.json, not as the request
            // body.
            Func<object, (HttpStatusCode Status, string Body)> import = list => _web.PostFiles("api-v1/parameters/import",
                new Dictionary<string, byte[]> { ["values.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(list)) });
            try
            {
                // One unknown id, 999, refuses the whole file with 400, and parameter 100 on
                // controller 0 keeps its two zero bytes.
                var unknown = import(new[] { P(100, 0, 2222), P(999, 0, 1) });
                Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
                Assert.Equal(new byte[2], Controller(0).GetParameterValue(100));

                var imported = import(new[] { P(100, 0, 2222), P(101, 1, 0.25) });
                Assert.Equal(HttpStatusCode.OK, imported.Status);
                Assert.All(JArray.Parse(imported.Body), r => Assert.Equal("Okay", (string)r["ControllerResult"]));
                Assert.Equal(BitConverter.GetBytes((ushort)2222), Controller(0).GetParameterValue(100));
                // 0.25 at two decimals is stored as the raw int 25 on controller 1.
                Assert.Equal(BitConverter.GetBytes(25), Controller(1).GetParameterValue(101));

                foreach (var route in new[] { "get", "set", "poll/get", "poll/set-values", "export" })
                {
                    // An empty list is refused with 400 on every listed route. The route name is
                    // the failure message.
                    Assert.True(_web.Post("api-v1/parameters/" + route, new object[0]).Status == HttpStatusCode.BadRequest, route);
                }
            }
            finally
            {
                Post("api-v1/parameters/set", Defaults);
            }
        }
    }
}
