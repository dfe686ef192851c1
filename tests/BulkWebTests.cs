/*
 * Drives the bulk update endpoints of the running web service through the shared web fixture and
 * its simulated controllers. Zips are built with the package helper from the bulk tests, then
 * validated, executed, skipped or cancelled over HTTP, and the results are checked both in the
 * JSON answers and in the controllers' folders and memory. Further tests change shared state: the
 * reboot wait, the current configuration and files in the configuration and controller folders.
 * They put it back in finally blocks so that the other tests in the collection start from the same
 * four connected devices. The last test places files in a local bucket folder and goes through
 * sync, list, validate and execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using RenviRio.BulkOperations;
using WindToolsService.Common;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// Bulk updates over HTTP against the running service: uploaded zips validated, run, cancelled and skipped, and
    /// bulk files synced from the Cumulus bucket (the Pelsalix stand-in's local bucket folder) and run.
    /// </summary>
    [Collection(WebCollection.Name)]
    public class BulkWebTests
    {
        /// <summary>
        /// Shared across the collection, so state one test changes is visible to the others until
        /// it is restored.
        /// </summary>
        private readonly WebFixture _web;

        public BulkWebTests(WebFixture web)
        {
            _web = web;
        }

        /// <summary>
        /// PostFiles takes file name to bytes; this wraps a single packaged zip under the given
        /// upload name.
        /// </summary>
        private static Dictionary<string, byte[]> Zip(string name, string instructions, params (string Name, string Text)[] files)
        {
            return new Dictionary<string, byte[]> { [name] = BulkOperationsTests.Package(instructions, files).ToArray() };
        }

        /// <summary>
        /// Polls the stage updates until the condition holds (at most ten seconds); they are null before any run.
        /// </summary>
        private bool WaitForUpdates(Func<JObject, bool> condition)
        {
            // Before any run the updates body parses to a non-object token, so the is check fails
            // and the condition is not evaluated until an update object exists.
            return DeviceFixture.WaitUntil(() => JToken.Parse(_web.Get("api-v1/bulk/updates").Body) is JObject updates && condition(updates), 10000);
        }

        [Fact]
        public void ZipOnBothControllersRunsToTheEndWithDownloadsAndItsConfiguration()
        {
            // The controllers below are found by serial number and checked directly on disk and in
            // memory.
            Assert.True(_web.DevicesUp);
            // Upload and download target index 0 and are checked on controllerA; reprogram and
            // delete target index 1 and are checked on controllerB.
            var controllerA = _web.Simulator.Controllers.Single(c => c.SerialNumber == "SIM-TCP-0001");
            var controllerB = _web.Simulator.Controllers.Single(c => c.SerialNumber == "SIM-TCP-0002");
            File.WriteAllText(Path.Combine(controllerA.FilesFolder, "b.txt"), "on the controller");
            File.WriteAllText(Path.Combine(controllerB.FilesFolder, "c.txt"), "to delete");
            // The configuration in the zip is the current one under a new version, so the same devices stay managed.
            var config = JObject.Parse(File.ReadAllText(Path.Combine(FilePaths.CONFIG_FILES_PATH, WebFixture.ConfigName + "_V1.0.0.json")));
            // Only the version changes, so the configuration's name stays the fixture's and its
            // device maps stay the same.
            config["Version"] = "1.0.1";
            // Configuration files are named Name_VVersion.json, so this name is what the config
            // file instruction must point to.
            var configFile = WebFixture.ConfigName + "_V1.0.1.json";
            // Reprogram and delete on controller 1, upload, download and a parameter get on controller 0.
            var instructions = BulkOperationsTests.Instructions.Replace("\"OperationOrder\": 1, \"ControllerIndex\": 0", "\"OperationOrder\": 1, \"ControllerIndex\": 1")
                .Replace("\"OperationOrder\": 4, \"ControllerIndex\": 0", "\"OperationOrder\": 4, \"ControllerIndex\": 1")
                .Replace("\"Id\": 5", "\"Id\": 100").Replace("\"Set\"", "\"Get\"").Replace("cfg.json", configFile);
            // The manager's reboot wait is changed below and put back in finally, because the same
            // manager serves every later test.
            var bulk = (BulkOperationsManager)_web.Factory.GetBulkOperationsManager();
            var rebootWait = bulk._controllerRebootWaitms;
            bulk._controllerRebootWaitms = 50;
            try
            {
                var zip = Zip("update.zip", instructions, ("p1app.hex", ReprogrammingTests.Image), ("a.txt", "uploaded"), (configFile, config.ToString()));
                // Validation runs first and must accept the zip before it is executed.
                var validation = JObject.Parse(_web.PostFiles("api-v1/bulk/validate", zip).Body);
                Assert.True((bool)validation["ValidationSuccess"], (string)validation["ValidationResponse"]);
                // Six stages, one per OperationOrder of the rewritten instructions.
                Assert.Equal(6, validation["Stages"].Count());

                // The execute call only returns after the whole run has finished.
                var run = _web.PostFiles("api-v1/bulk/execute", zip);

                Assert.Equal(HttpStatusCode.OK, run.Status);
                var result = JObject.Parse(run.Body);
                Assert.True((bool)result["ValidationSuccess"], (string)result["ValidationResponse"]);
                // No step may be listed as failed.
                Assert.Empty(result["StageUpdates"]["StageDetails"]["StepFailedDetails"]);
                Assert.All(result["StageUpdates"]["Stages"], stage => Assert.All(stage["Steps"], step => Assert.True((bool)step["StepComplete"], (string)stage["StageName"] + " / " + step["StepName"])));
                // Stage index 4 is the parameter operation; after the rewrite it is a Get, and its
                // step name carries the read value after this prefix.
                Assert.StartsWith("Getting Id:100 ControllerIndex:0 value: ", (string)result["StageUpdates"]["Stages"][4]["Steps"][0]["StepName"]);
                // Stage index 5 is the config file; its last step must report Success.
                Assert.Equal("Success", (string)result["StageUpdates"]["Stages"][5]["Steps"].Last()["StepResult"]);
                // After the run, the updates endpoint must still hold the same stage 4 that the
                // execute answer returned.
                Assert.Equal(result["StageUpdates"]["Stages"][4].ToString(), JObject.Parse(_web.Get("api-v1/bulk/updates").Body)["Stages"][4].ToString());

                Assert.Equal(new byte[] { 0, 1, 2, 3 }, controllerB.ReadProgram(0x08000000, 4));
                Assert.Equal("uploaded", File.ReadAllText(Path.Combine(controllerA.FilesFolder, "a.txt")));
                Assert.False(File.Exists(Path.Combine(controllerB.FilesFolder, "c.txt")));
                // The answer carries exactly one download key, and the files endpoint returns that
                // key's zip.
                var download = _web.Client.GetAsync("api-v1/files/download/" + (string)Assert.Single(result["DownloadKeys"])).Result;
                var downloads = new ZipArchive(new MemoryStream(download.Content.ReadAsByteArrayAsync().Result));
                // Only the entry named b.txt is checked, and it must hold the text seeded on
                // controllerA.
                Assert.Equal("on the controller", new StreamReader(Assert.Single(downloads.Entries, e => e.Name == "b.txt").Open()).ReadToEnd());
                var current = JObject.Parse(_web.Get("api-v1/configs/info/current").Body);
                // Running the package's config file must make its new version the current
                // configuration.
                Assert.Equal((WebFixture.ConfigName, "1.0.1"), ((string)current["ConfigName"], (string)current["Version"]));
            }
            finally
            {
                // Puts back the original reboot wait even when an assertion above fails.
                bulk._controllerRebootWaitms = rebootWait;
                // Switches back to the fixture's version before its file is deleted below.
                _web.Post("api-v1/configs/set", new { ConfigName = WebFixture.ConfigName, Version = "1.0.0" });
                File.Delete(Path.Combine(FilePaths.CONFIG_FILES_PATH, configFile));
                File.Delete(Path.Combine(controllerA.FilesFolder, "a.txt"));
                File.Delete(Path.Combine(controllerA.FilesFolder, "b.txt"));
                // Waits up to ten seconds for the four devices to reconnect after the switch; the
                // outcome is not asserted.
                DeviceFixture.WaitUntil(() => _web.Factory.GetDeviceConnectionManager().ConnectedDevices.Count == 4, 10000);
            }
        }

        [Fact]
        public void InvalidZipFailsWithItsReason()
        {
            // Renumbering order 6 to 7 leaves a gap in the operation order.
            var gap = _web.PostFiles("api-v1/bulk/validate", Zip("gap.zip", BulkOperationsTests.Instructions.Replace("\"OperationOrder\": 6", "\"OperationOrder\": 7"),
                ("p17app.hex", null), ("a.txt", null), ("cfg.json", null)));
            // The validate endpoint reports the reason as the start of ValidationResponse.
            Assert.StartsWith("InvalidOperationOrder", (string)JObject.Parse(gap.Body)["ValidationResponse"]);

            // Execute checks the zip too and runs nothing; the bulk lock is free again afterwards.
            var missing = JObject.Parse(_web.PostFiles("api-v1/bulk/execute", Zip("missing.zip", BulkOperationsTests.Instructions, ("a.txt", null))).Body);
            // The zip holds only a.txt, so the reprogram file and the config file are both
            // missing.
            Assert.False((bool)missing["ValidationSuccess"]);
            // The exact text lists the missing names, p1app.hex first and cfg.json after it.
            Assert.Equal("MissingFile: Files not found in the package: p1app.hex, cfg.json", (string)missing["ValidationResponse"]);

            // An upload whose name is not a zip is refused with 400 rather than answered with a
            // validation result.
            Assert.Equal(HttpStatusCode.BadRequest, _web.PostFiles("api-v1/bulk/validate", new Dictionary<string, byte[]> { ["update.txt"] = new byte[1] }).Status);
        }

        [Fact]
        public void SkipEndsTheWaitingStepAndCancelStopsTheRun()
        {
            // No run is going: skip still answers 200.
            Assert.Equal(HttpStatusCode.OK, _web.Post("api-v1/bulk/skip", new { }).Status);
            // Stages 1 and 2 wait for controller 9, which never connects.
            var instructions = @"{ ""FileOperationInstructions"": [
  { ""OperationOrder"": 1, ""ControllerIndex"": 9, ""FileOperation"": ""Download"", ""FileNames"": [ ""x.txt"" ] },
  { ""OperationOrder"": 2, ""ControllerIndex"": 9, ""FileOperation"": ""Download"", ""FileNames"": [ ""x.txt"" ] },
  { ""OperationOrder"": 3, ""ControllerIndex"": 0, ""FileOperation"": ""UploadAndOverwrite"", ""FileNames"": [ ""never.txt"" ] } ] }";
            // Posted through the raw client so the request is started without waiting for its
            // answer.
            var content = new MultipartFormDataContent { { new ByteArrayContent(BulkOperationsTests.Package(instructions, ("never.txt", null)).ToArray()), "file", "wait.zip" } };
            // The task is left running while the test steps through the run below.
            var run = _web.Client.PostAsync("api-v1/bulk/execute", content);

            // The step list is empty at first, so the null-conditional yields null and the check
            // keeps polling until stage 0 has a step asking for user action.
            Assert.True(WaitForUpdates(u => (bool?)u["Stages"][0]["Steps"].FirstOrDefault()?["UserActionRequired"] == true && ((string)u["Stages"][0]["StageName"]).Contains("controller 9")));
            // Skip ends the wait of stage 0; the run then moves on to stage 1, which waits on the
            // same controller.
            Assert.Equal(HttpStatusCode.OK, _web.Post("api-v1/bulk/skip", new { }).Status);
            Assert.True(WaitForUpdates(u => (bool?)u["Stages"][1]["Steps"].FirstOrDefault()?["UserActionRequired"] == true));
            // Cancel stops the run while stage 1 is waiting, so stage 2 never starts.
            Assert.Equal(HttpStatusCode.OK, _web.Post("api-v1/bulk/cancel", new { }).Status);

            // The pending execute request must finish within five seconds of the cancel.
            Assert.True(run.Wait(5000));
            var stages = JObject.Parse(run.Result.Content.ReadAsStringAsync().Result)["StageUpdates"]["Stages"];
            // The skipped step keeps "Step Skipped" as its user message.
            Assert.Equal("Step Skipped", (string)stages[0]["Steps"][0]["UserMessage"]);
            Assert.Single(stages[0]["Steps"]);
            // Stage 2, the upload, got no steps because the run ended before it.
            Assert.Empty(stages[2]["Steps"]);
            // Since stage 2 never ran, never.txt must not reach controller 0.
            Assert.False(File.Exists(Path.Combine(_web.Simulator.Controllers[0].FilesFolder, "never.txt")));
        }

        [Fact]
        public void CumulusBucketFileIsSyncedListedValidatedAndRun()
        {
            // The stand-in's default bucket root and the controller's local folder, both relative to the working directory.
            var bucketRoot = "cumulus-buckets";
            var filesRoot = "cumulus-files";
            // Files are synced from the windtools-updates bucket.
            var bucket = Path.Combine(bucketRoot, "windtools-updates");
            // Records which roots did not exist beforehand, so finally removes a whole root only
            // if this test created it.
            var made = (Buckets: !Directory.Exists(bucketRoot), Files: !Directory.Exists(filesRoot));
            Directory.CreateDirectory(bucket);
            try
            {
                var instructions = @"{ ""ParameterInstructions"": [ { ""OperationOrder"": 1, ""ParameterId"": { ""Id"": 100, ""ControllerIndex"": 0 }, ""ParameterOperation"": ""Get"" } ] }";
                // A package holding only a parameter Get needs no other files.
                File.WriteAllBytes(Path.Combine(bucket, "update.zip"), BulkOperationsTests.Package(instructions).ToArray());
                // A second file that is not a zip, used to check it is synced but not listed as a
                // bulk file.
                File.WriteAllText(Path.Combine(bucket, "notes.txt"), "not a bulk file");

                // The sync call copies the bucket's files and reports which of them are bulk
                // files.
                var updates = JObject.Parse(_web.Get("api-v1/bulk/cumulus-get-updates").Body);
                Assert.True((bool)updates["IsCumulusBulkUpdatesAvailable"]);
                // The message names every synced file, while BulkupdateFiles below keeps only the
                // zip.
                Assert.Equal("The following files were updated: notes.txt, update.zip", (string)updates["Message"]);
                Assert.Equal(new[] { "update.zip" }, updates["BulkupdateFiles"].Select(x => (string)x));
                // Synced files land under the local folder named after the bucket.
                Assert.True(File.Exists(Path.Combine(filesRoot, "local", "windtools-updates", "update.zip")));

                Assert.True((bool)JObject.Parse(_web.Get("api-v1/bulk/cumulus-validate?bulkfile=update.zip").Body)["ValidationSuccess"]);
                // A name that is not among the synced files gives this response instead of a
                // validation.
                Assert.Equal("File other.zip is not valid or doesn't exist", (string)JObject.Parse(_web.Get("api-v1/bulk/cumulus-validate?bulkfile=other.zip").Body)["ValidationResponse"]);
                // Without the bulkfile query value the file name is empty, hence the double space
                // in the message.
                Assert.Equal("File  is not valid or doesn't exist", (string)JObject.Parse(_web.Get("api-v1/bulk/cumulus-execute").Body)["ValidationResponse"]);

                // Execute by name runs the synced zip, and its single Get step must succeed.
                var run = JObject.Parse(_web.Get("api-v1/bulk/cumulus-execute?bulkfile=update.zip").Body);
                Assert.True((bool)run["ValidationSuccess"], (string)run["ValidationResponse"]);
                Assert.Equal("Success", (string)run["StageUpdates"]["Stages"][0]["Steps"][0]["StepResult"]);
            }
            finally
            {
                // Either the whole root this test made or just the bucket folder it added inside
                // an existing root.
                Directory.Delete(made.Buckets ? bucketRoot : bucket, true);
                Directory.Delete(made.Files ? filesRoot : Path.Combine(filesRoot, "local", "windtools-updates"), true);
            }
        }
    }
}
