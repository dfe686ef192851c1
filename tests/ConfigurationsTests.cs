/*
 * Works with stored configurations over HTTP while the shared web service manages the simulated
 * controllers. Test configurations are derived from the fixture's own JSON file, renamed to
 * SecondSite with a chosen version and a lower limit on parameter 100, so switching to them keeps
 * the same devices. Tests import, list, switch to and export such files, or feed in broken, empty,
 * wrongly named or legacy files, and check the answers. Each test switches back to the fixture's
 * configuration in finally, deletes the files it added, and waits for all four devices to be
 * connected and indexed, so later tests in the collection see the same state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using WindToolsService.Common;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// Configurations over HTTP: list, switch, import, export and legacy conversion. A switch is undone in finally, and
    /// files added to the configuration folder are removed.
    /// </summary>
    [Collection(WebCollection.Name)]
    public class ConfigurationsTests
    {
        /// <summary>
        /// Shared across the collection; every configuration switch made here is undone before the
        /// test ends.
        /// </summary>
        private readonly WebFixture _web;

        public ConfigurationsTests(WebFixture web)
        {
            _web = web;
        }

        /// <summary>
        /// The fixture's configuration (it names the simulator's ports and device maps) under another name and version,
        /// with Setpoint limited to 2000.
        /// </summary>
        private static byte[] Second(string version, string imageName = "Second_Logo")
        {
            // Starts from the fixture's V1.0.0 file, so the device maps and TCP list stay those of
            // the simulator.
            var config = JObject.Parse(File.ReadAllText(Path.Combine(FilePaths.CONFIG_FILES_PATH, WebFixture.ConfigName + "_V1.0.0.json")));
            config["Name"] = "SecondSite";
            config["Version"] = version;
            config["ImageName"] = imageName;
            config["SoftwarePartNumber"] = 2000;
            // Every parameter entry with Id 100 gets MaxValue 2000; this is how the later set of
            // 2500 is shown to run against the new configuration.
            foreach (var setpoint in config["Parameters"].Where(p => (int)p["Description"]["ParameterId"]["Id"] == 100))
            {
                setpoint["Description"]["MaxValue"] = 2000;
            }
            // Returned as UTF-8 bytes, the form that upload and import expect.
            return Encoding.UTF8.GetBytes(config.ToString());
        }

        private (HttpStatusCode Status, string Body) Upload(string route, string fileName, byte[] content)
        {
            // The file is also named in a ConfigName form field, set to the full file name.
            return _web.PostFiles("api-v1/configs/" + route, new Dictionary<string, byte[]> { [fileName] = content }, new Dictionary<string, string> { ["ConfigName"] = fileName });
        }

        private JObject Set(string name, string version)
        {
            // A null version is sent as is; the tests below use it to ask for the newest version.
            var answer = _web.Post("api-v1/configs/set", new { ConfigName = name, Version = version });
            // Any status other than 200 fails here, with the body as the message.
            Assert.True(answer.Status == HttpStatusCode.OK, answer.Body);
            return JObject.Parse(answer.Body);
        }

        /// <summary>
        /// Back to the example configuration, with every device connected and indexed again, and the added files gone.
        /// </summary>
        private void Restore(params string[] added)
        {
            // The switch back must succeed before the added files are deleted.
            Assert.True((bool)Set(WebFixture.ConfigName, "1.0.0")["Success"]);
            foreach (var file in added)
            {
                File.Delete(Path.Combine(FilePaths.CONFIG_FILES_PATH, file));
            }
            var indexer = _web.Factory.GetDeviceIndexer();
            // Waits up to fifteen seconds for four connected devices and for indices 0 to 3 to
            // resolve in the indexer.
            Assert.True(DeviceFixture.WaitUntil(() => _web.Factory.GetDeviceConnectionManager().ConnectedDevices.Count == 4
                && Enumerable.Range(0, 4).All(i => indexer.GetDevice((uint)i) != null), 15000));
        }

        private bool SetpointsAnswer()
        {
            var get = _web.Post("api-v1/parameters/get", new[] { new { ParameterId = new { Id = 100, ControllerIndex = 0 } }, new { ParameterId = new { Id = 100, ControllerIndex = 1 } } });
            // True only when both reads of parameter 100 report Okay.
            return JArray.Parse(get.Body).All(r => (string)r["ControllerResult"] == "Okay");
        }

        [Fact]
        public void ImportedConfigurationIsListedSwitchedToReadBackAndExported()
        {
            try
            {
                // Two versions whose string order differs from their numeric order.
                foreach (var version in new[] { "1.9.0", "1.10.0" })
                {
                    var import = Upload("import", $"SecondSite_V{version}.json", Second(version));
                    Assert.Equal(HttpStatusCode.OK, import.Status);
                    Assert.True((bool)JObject.Parse(import.Body)["Success"], import.Body);
                }
                var all = JArray.Parse(_web.Get("api-v1/configs/info/all").Body);
                Assert.Contains(all, c => (string)c["ConfigName"] == "SecondSite" && (string)c["Version"] == "1.10.0" && (string)c["ImageName"] == "Second_Logo");

                var set = Set("SecondSite", "1.9.0");
                // The switch answer carries the chosen version, image name and part number.
                Assert.Equal((true, "1.9.0", "Second_Logo", 2000u), ((bool)set["Success"], (string)set["Version"], (string)set["ImageName"], (uint)set["SoftwarePartNumber"]));
                // With no version the newest is chosen: 1.10.0, although as plain strings "1.9.0"
                // would sort after "1.10.0".
                set = Set("SecondSite", null);
                Assert.Equal((true, "1.10.0"), ((bool)set["Success"], (string)set["Version"]));
                var info = JObject.Parse(_web.Get("api-v1/configs/info/current").Body);
                Assert.Equal(("SecondSite", "1.10.0", "Second_Logo", 2000u), ((string)info["ConfigName"], (string)info["Version"], (string)info["ImageName"], (uint)info["SoftwarePartNumber"]));
                // configs/current returns the whole configuration, not just its info.
                Assert.Equal("SecondSite", (string)JObject.Parse(_web.Get("api-v1/configs/current").Body)["Name"]);

                // The parameter engine runs on the new configuration: 2500 is now above Setpoint's limit.
                var refused = JArray.Parse(_web.Post("api-v1/parameters/set", new[] { new { ParameterId = new { Id = 100, ControllerIndex = 0 }, Value = 2500 } }).Body);
                // Refused locally against the new maximum of 2000 rather than by the controller.
                Assert.Equal("ParameterSetInvalidValue", (string)refused[0]["LocalResult"]);

                // Its devices (the same maps and TCP list) come back and answer.
                Assert.True(DeviceFixture.WaitUntil(SetpointsAnswer, 15000));

                var export = _web.Get("api-v1/configs/export/SecondSite/1.10.0");
                Assert.Equal(HttpStatusCode.OK, export.Status);
                // The exported file is the stored configuration of that name and version.
                Assert.Equal(("SecondSite", "1.10.0"), ((string)JObject.Parse(export.Body)["Name"], (string)JObject.Parse(export.Body)["Version"]));
            }
            finally
            {
                // Deletes both imported versions after switching back.
                Restore("SecondSite_V1.9.0.json", "SecondSite_V1.10.0.json");
            }
            // After restoring, the same reads must succeed without waiting.
            Assert.True(SetpointsAnswer());
        }

        [Fact]
        public void ConfigurationThatDisablesTcpAndJ1939TakesTheirDevicesAway()
        {
            // A copy of the SecondSite configuration with version 4.0.0 and both links disabled.
            var config = JObject.Parse(Encoding.UTF8.GetString(Second("4.0.0")));
            config["DisableTcp"] = true;
            config["DisableJ1939"] = true;
            try
            {
                Assert.True((bool)JObject.Parse(Upload("import", "SecondSite_V4.0.0.json", Encoding.UTF8.GetBytes(config.ToString())).Body)["Success"]);
                Assert.True((bool)Set("SecondSite", "4.0.0")["Success"]);
                // Within fifteen seconds the device list must be empty once the switch is applied.
                Assert.True(DeviceFixture.WaitUntil(() => _web.Get("api-v1/devices").Body == "[]", 15000));
                // A page that opens after polling stopped restarts the links, but not the disabled ones.
                _web.Factory.GetDeviceConnectionManager().Start();
                // For six seconds no device may appear even though polling was restarted.
                Assert.False(DeviceFixture.WaitUntil(() => _web.Get("api-v1/devices").Body != "[]", 6000));
            }
            finally
            {
                Restore("SecondSite_V4.0.0.json");
            }
            // Switching back brings all four devices back.
            Assert.Equal(4, JArray.Parse(_web.Get("api-v1/devices").Body).Count);
        }

        [Fact]
        public void InvalidConfigurationAndWrongExtensionAreRefused()
        {
            var invalid = JObject.Parse(Encoding.UTF8.GetString(Second("3.0.0")));
            ((JArray)invalid["DeviceMaps"]).Add(invalid["DeviceMaps"][0].DeepClone());
            try
            {
                var import = JObject.Parse(Upload("import", "SecondSite_V3.0.0.json", Encoding.UTF8.GetBytes(invalid.ToString())).Body);
                // The import is refused, and its message names the duplicated ControllerIndex.
                Assert.False((bool)import["Success"]);
                Assert.Contains("same ControllerIndex", (string)import["Message"]);

                // Switching to that version is also refused by validation, and the current
                // configuration stays the fixture's.
                var set = Set("SecondSite", "3.0.0");
                Assert.False((bool)set["Success"]);
                Assert.StartsWith("AppConfigValidationDuplicateDeviceMaps:", (string)set["Message"]);
                Assert.Equal(WebFixture.ConfigName, (string)JObject.Parse(_web.Get("api-v1/configs/info/current").Body)["ConfigName"]);

                // An import whose name is not .json is refused with 400.
                Assert.Equal(HttpStatusCode.BadRequest, Upload("import", "SecondSite_V3.0.0.txt", Second("3.0.0")).Status);
                // A convert whose file does not have the legacy extension is refused with 400 too.
                Assert.Equal(HttpStatusCode.BadRequest, Upload("convert", "sample.xml", new byte[1]).Status);
            }
            finally
            {
                Restore("SecondSite_V3.0.0.json");
            }
        }

        [Fact]
        public void EmptyConfigurationIsRefusedAndAFileNamedWithItsFolderIsImportedIntoTheConfigurationFolder()
        {
            try
            {
                // The folder part of the uploaded name is dropped; the file lands directly in the
                // configuration folder.
                var import = JObject.Parse(Upload("import", "site/SecondSite_V6.0.0.json", Second("6.0.0")).Body);
                Assert.True((bool)import["Success"], (string)import["Message"]);
                Assert.True(File.Exists(Path.Combine(FilePaths.CONFIG_FILES_PATH, "SecondSite_V6.0.0.json")));

                // An empty file is not imported successfully, and the name it reports is the whole
                // base name, SecondSite_V5.0.0.
                var empty = JObject.Parse(Upload("import", "SecondSite_V5.0.0.json", new byte[0]).Body);
                Assert.Equal((false, "SecondSite_V5.0.0"), ((bool)empty["Success"], (string)empty["ConfigName"]));
                // It is still listed under that name.
                Assert.Contains(JArray.Parse(_web.Get("api-v1/configs/info/all").Body), c => (string)c["ConfigName"] == "SecondSite_V5.0.0");
                // Switching to SecondSite 5.0.0 then fails at deserialization.
                Assert.StartsWith("AppConfigJsonDeserializationError:", (string)Set("SecondSite", "5.0.0")["Message"]);
            }
            finally
            {
                Restore("SecondSite_V5.0.0.json", "SecondSite_V6.0.0.json");
            }
        }

        [Fact]
        public void LegacyConfigurationIsConvertedAndSwitchedTo()
        {
            try
            {
                // The legacy sample file ships with the tests in the Data folder next to the
                // binaries.
                var convert = Upload("convert", "sample.jcf", File.ReadAllBytes(Path.Combine(System.AppContext.BaseDirectory, "Data", "sample.jcf")));
                Assert.Equal(HttpStatusCode.OK, convert.Status);
                var converted = JObject.Parse(convert.Body);
                // The conversion reports the name and version read from the legacy file.
                Assert.Equal((true, "Turbine", "1.2.3"), ((bool)converted["Success"], (string)converted["ConfigName"], (string)converted["Version"]));
                // The converted file is stored as Name_VVersion.json.
                Assert.True(File.Exists(Path.Combine(FilePaths.CONFIG_FILES_PATH, "Turbine_V1.2.3.json")));

                var set = Set("Turbine", null);
                Assert.Equal((true, "1.2.3"), ((bool)set["Success"], (string)set["Version"]));
                // Its window title comes through the conversion.
                Assert.Equal("Turbine Tool", (string)JObject.Parse(_web.Get("api-v1/configs/current").Body)["WindowTitle"]);
            }
            finally
            {
                Restore("Turbine_V1.2.3.json");
            }
        }
    }
}
