/*
 * Drives the controller file routes over HTTP against the shared web fixture: upload, list,
 * download (single file or zip), delete, cancel a running download, and convert data logs to CSV.
 * File routes take the device JSON with a Files array added, and the replies carry a DownloadKey
 * that a later GET fetches once. Each test writes files straight into the simulated controller's
 * folder and deletes them in finally so the shared collection stays clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using RenviRio.Datalogs;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// A controller's files and data logs over HTTP (SimControllerA, SIM-TCP-0001).
    /// </summary>
    [Collection(WebCollection.Name)]
    public class FilesTests
    {
        private const string Serial = "SIM-TCP-0001";
        private readonly WebFixture _web;
        private readonly string _folder;

        public FilesTests(WebFixture web)
        {
            _web = web;
            // The folder of SIM-TCP-0001 in the simulator, used to place files directly and to
            // check results on disk.
            _folder = web.Simulator.Controllers.Single(c => c.SerialNumber == Serial).FilesFolder;
        }

        /// <summary>
        /// Posts the device with a file list, the body the file routes bind both from.
        /// </summary>
        private JArray PostFiles(string path, params (string Name, int Size)[] files)
        {
            var body = _web.Device(Serial);
            body["Files"] = new JArray(files.Select(f => new JObject { ["FileName"] = f.Name, ["FileSize"] = f.Size }));
            var answer = _web.Post(path, body);
            // The reply body is shown as the failure message, so a rejected request explains
            // itself.
            Assert.True(answer.Status == HttpStatusCode.OK, answer.Body);
            return JArray.Parse(answer.Body);
        }

        private byte[] Fetch(JToken file)
        {
            // Uses the HttpClient directly because the content must be read as bytes and not as
            // text.
            var response = _web.Client.GetAsync("api-v1/files/download/" + (string)file["DownloadKey"]).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        [Fact]
        public void UploadListDownloadAndDelete()
        {
            Assert.True(_web.DevicesUp);
            var a = new byte[] { 1, 2, 3 };
            var b = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
            // Multipart form fields that name the device to upload to.
            var fields = new Dictionary<string, string> { ["SerialNumber"] = Serial, ["DeviceName"] = "SimControllerA", ["ConnectionType"] = "TCP" };
            try
            {
                var upload = _web.PostFiles("api-v1/files/upload", new Dictionary<string, byte[]> { ["a.txt"] = a, ["b.bin"] = b }, fields);
                Assert.All(JArray.Parse(upload.Body), f => Assert.Equal("Success", (string)f["ErrorCodes"]));

                var list = JArray.Parse(_web.Get($"api-v1/files?SerialNumber={Serial}&DeviceName=SimControllerA&ConnectionType=TCP").Body);
                Assert.Equal(new[] { ("a.txt", 3u), ("b.bin", 2000u) }, list.Select(f => ((string)f["FileName"], (uint)f["FileSize"])).OrderBy(f => f.Item1));

                var one = Assert.Single(PostFiles("api-v1/files/download", ("b.bin", 2000)));
                Assert.Equal("ReadSuccessful", (string)one["ErrorCodes"]);
                Assert.Equal(b, Fetch(one));
                // A download key serves its content only once; a second fetch is a bad request.
                Assert.Equal(HttpStatusCode.BadRequest, _web.Get("api-v1/files/download/" + (string)one["DownloadKey"]).Status);

                // With more than one file requested, the successful ones come back as one zip
                // under the first entry's key, and the missing file fails by itself without
                // stopping the others.
                var both = PostFiles("api-v1/files/download", ("a.txt", 3), ("b.bin", 2000), ("missing.txt", 5));
                Assert.Equal(new[] { "ReadSuccessful", "ReadSuccessful", "FailedToOpenFileForRead" }, both.Select(f => (string)f["ErrorCodes"]));
                using (var zip = new ZipArchive(new MemoryStream(Fetch(both[0]))))
                {
                    Assert.Equal(a, ReadAll(zip.GetEntry("a.txt")));
                    Assert.Equal(b, ReadAll(zip.GetEntry("b.bin")));
                }

                // The size is given as 0 because delete only needs the name.
                Assert.Equal("Success", (string)Assert.Single(PostFiles("api-v1/files/delete", ("a.txt", 0)))["ErrorCodes"]);
                Assert.Equal(new[] { "b.bin" }, Directory.GetFiles(_folder).Select(Path.GetFileName));

                // An unknown serial number is refused as a bad request.
                var unknown = _web.Get("api-v1/files?SerialNumber=NO-SUCH&DeviceName=None&ConnectionType=TCP");
                Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
            }
            finally
            {
                // File.Delete does nothing for a file that is already gone, so cleanup runs even
                // after a partial failure.
                File.Delete(Path.Combine(_folder, "a.txt"));
                File.Delete(Path.Combine(_folder, "b.bin"));
            }
        }

        private static byte[] ReadAll(ZipArchiveEntry entry)
        {
            var stream = new MemoryStream();
            entry.Open().CopyTo(stream);
            return stream.ToArray();
        }

        [Fact]
        public void ARunningDownloadHoldsTheDeviceReportsProgressAndIsCancelled()
        {
            Assert.True(_web.DevicesUp);
            // Four million zero bytes make the download slow enough to observe progress and cancel
            // it midway.
            File.WriteAllBytes(Path.Combine(_folder, "big.bin"), new byte[4000000]);
            var guid = Uri.EscapeDataString((string)_web.Device(Serial)["Guid"]);
            try
            {
                // The same large file is asked for twice and the request runs in the background so
                // the test can act while it is in progress.
                var download = System.Threading.Tasks.Task.Run(() => PostFiles("api-v1/files/download", ("big.bin", 4000000), ("big.bin", 4000000)));
                // The device's file in progress may still be an earlier test's, so wait for this one.
                Assert.True(DeviceFixture.WaitUntil(() =>
                {
                    var progress = JObject.Parse(_web.Get("api-v1/files/progress?Guid=" + guid).Body);
                    return (string)progress["FileName"] == "big.bin" && (int)progress["Progress"] > 0;
                }, 5000));

                var busy = Assert.Single(JArray.Parse(_web.Get($"api-v1/files?SerialNumber={Serial}&DeviceName=SimControllerA&ConnectionType=TCP").Body));
                // While the download holds the device, listing its files fails with
                // FailDeviceInUse instead of waiting.
                Assert.Equal(("Failed", "FailDeviceInUse"), ((string)busy["ErrorCodes"], (string)busy["ErrorNotes"]));
                Assert.Equal(HttpStatusCode.OK, _web.Post("api-v1/files/cancel", new { Guid = Uri.UnescapeDataString(guid) }).Status);
                // Every requested entry reports Canceled.
                Assert.All(download.Result, f => Assert.Equal("Canceled", (string)f["ErrorCodes"]));
                // The DownloadKey names a folder under the temp path, which is removed after the
                // cancelled download.
                Directory.Delete(Path.Combine(Path.GetTempPath(), (string)download.Result[0]["DownloadKey"]), true);
            }
            finally
            {
                File.Delete(Path.Combine(_folder, "big.bin"));
            }
        }

        [Fact]
        public void DataLogsBecomeCsvAndACorruptOneIsNamed()
        {
            Assert.True(_web.DevicesUp);
            // Parameter 101 is the configuration's Gain (two decimal places); the missing a.log is not parsed.
            File.WriteAllBytes(Path.Combine(_folder, "b.log"), DataLogTests.LogFile(false, 101).ToArray());
            File.WriteAllBytes(Path.Combine(_folder, "c.log"), DataLogTests.LogFile(true, 101).ToArray());
            // d.log's uptime goes back between its records: a power cycle, flagged beside c.log's corrupt data.
            var cycled = new MemoryStream();
            DataLogTests.WriteRecord(cycled, new DataLogEntry { millisecond_offset = 5000, parameters = { new ParameterEntry { paramID = 101, s32_value = 1 } } });
            // Uptime drops from 5000 to 1000 between the two records, which is what flags d.log as
            // power cycled.
            DataLogTests.WriteRecord(cycled, new DataLogEntry { date = (2024u << 9) | (2u << 5) | 15u, time = 36005000, millisecond_offset = 1000, parameters = { new ParameterEntry { paramID = 101, s32_value = 2 } } });
            File.WriteAllBytes(Path.Combine(_folder, "d.log"), cycled.ToArray());
            try
            {
                // Files are asked for out of order and with a missing a.log; the reply lists them
                // sorted by name with one extra "csv file" entry at the end.
                var files = PostFiles("api-v1/files/datalog", ("d.log", 100), ("c.log", 100), ("a.log", 10), ("b.log", 100));
                Assert.Equal(new[] { "a.log", "b.log", "c.log", "d.log", "csv file" }, files.Select(f => (string)f["FileName"]));
                // c.log still reads successfully; its corrupt content is reported in the csv
                // entry, which carries CannotProcessFile and notes naming the file.
                Assert.Equal(new[] { "FailedToOpenFileForRead", "ReadSuccessful", "ReadSuccessful", "ReadSuccessful", "CannotProcessFile" }, files.Select(f => (string)f["ErrorCodes"]));
                // Carriage returns are removed so the check works with either line ending.
                var notes = ((string)files[4]["ErrorNotes"]).Replace("\r", "");
                Assert.Contains("File(s): c.log \n", notes);
                Assert.Contains("because of a powercycle", notes);

                // The csv lies under the key the data logs were read under.
                var csv = System.Text.Encoding.ASCII.GetString(Fetch(files[0]));
                Assert.StartsWith("Date [UTC],Time [UTC],Uptime [ms],Gain,7" + Environment.NewLine, csv);
                Assert.Contains(DataLogTests.Row(new DateTime(2024, 3, 15, 10, 0, 7, 500), 3500, -0.5m), csv);
            }
            finally
            {
                File.Delete(Path.Combine(_folder, "b.log"));
                File.Delete(Path.Combine(_folder, "c.log"));
                File.Delete(Path.Combine(_folder, "d.log"));
            }
        }
    }
}
