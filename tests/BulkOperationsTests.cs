/*
 * Builds bulk zips in memory and checks them two ways. The first class wires a parameter manager
 * and device indexer around a connection manager that is given an empty TCP device list, then runs
 * parsing and validation on good and broken instruction texts. The second class runs a zip end to
 * end against the shared simulated controllers and checks the files, program memory and parameter
 * value they end up holding. The Instructions text and the Package helper are shared: the web
 * tests reuse both and rewrite the instructions with string replacements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using Common.Tools;
using Common.Tools.Background;
using RenviRio.BulkOperations;
using RenviRio.BulkOperations.DataModels;
using RenviRio.Communication;
using RenviRio.Communication.Wifi;
using RenviRio.Parameters;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// Bulk packages checked through BulkParserHelper with the 013 parameter manager and device
    /// indexer, built as the program builds them (no controller connected).
    /// </summary>
    public class BulkOperationsTests : IDisposable
    {
        /// <summary>
        /// One instruction of each kind, with OperationOrder running 1 to 6 and no gaps. Every test
        /// that uses it rewrites it with exact-substring Replace calls, so editing its spacing or
        /// quoting silently breaks those replacements.
        /// </summary>
        internal const string Instructions = @"{
  ""DescriptionHeader"": ""Update"", ""Description"": ""All kinds"",
  ""ReprogramInstructions"": [ { ""OperationOrder"": 1, ""ControllerIndex"": 0, ""FileName"": ""p17app.hex"" } ],
  ""FileOperationInstructions"": [
    { ""OperationOrder"": 2, ""ControllerIndex"": 0, ""FileOperation"": ""UploadAndOverwrite"", ""FileNames"": [ ""a.txt"" ] },
    { ""OperationOrder"": 3, ""ControllerIndex"": 0, ""FileOperation"": ""Download"", ""FileNames"": [ ""b.txt"" ] },
    { ""OperationOrder"": 4, ""ControllerIndex"": 0, ""FileOperation"": ""Delete"", ""FileNames"": [ ""c.txt"" ] } ],
  ""ParameterInstructions"": [ { ""OperationOrder"": 5, ""ParameterId"": { ""Id"": 5, ""ControllerIndex"": 0 }, ""ParameterOperation"": ""Set"", ""Value"": ""12"" } ],
  ""ConfigFileInstruction"": { ""OperationOrder"": 6, ""ConfigFilename"": ""cfg.json"" }
}";

        /// <summary>
        /// Hands out loggers from the static LogManager, so each component built here gets a logger
        /// for its own type.
        /// </summary>
        private sealed class LogProvider : ILogProvider
        {
            public ILog GetLogger<T>()
            {
                return LogManager.GetLogger<T>();
            }
        }

        /// <summary>
        /// Disposed through Stop in Dispose; the indexer and parameter manager below are built on
        /// top of it.
        /// </summary>
        private readonly TcpDeviceConnectionManager _connectionManager;
        private readonly IDeviceIndexer _deviceIndexer;
        private readonly IParameterManager _parameterManager;

        /// <summary>
        /// The configuration declares only parameter Id 5 as an int named Speed; validation looks
        /// instructions up against it, which is why changing Id 5 to 6 fails.
        /// </summary>
        public BulkOperationsTests()
        {
            var logProvider = new LogProvider();
            var appConfig = new ApplicationConfiguration();
            appConfig.Parameters.Add(new Parameter { Description = new ParameterDescriptor { ParameterId = new ParameterId { Id = 5 }, Name = "Speed", ParameterType = ParameterType.Primitive, ObjectType = typeof(int) } });
            // The TCP device list is empty, so nothing connects and only parsing and validation
            // can be exercised.
            _connectionManager = new TcpDeviceConnectionManager(logProvider, new SocketFactory(PlatformSocketType.Console), new List<RenviRio.Communication.TcpDeviceConnectionInfo>(), new BackgroundThreadPollFactory());
            _deviceIndexer = new DeviceIndexer(appConfig.DeviceMaps, logProvider);
            // The get/set engine shares the connection manager, configuration and indexer built
            // above, so it sees the same (empty) device set.
            _parameterManager = new ParameterManager(new ParameterGetSetEngine(new BackgroundThreadPollFactory(), _connectionManager, appConfig, _deviceIndexer, logProvider));
        }

        /// <summary>
        /// xUnit builds a new instance per test and calls Dispose after each, so every test stops
        /// its own connection manager.
        /// </summary>
        public void Dispose()
        {
            _connectionManager.Stop();
        }

        /// <summary>
        /// A bulk zip: instructions.json and the named files, each holding the given text (or its own name).
        /// </summary>
        internal static MemoryStream Package(string instructions, params (string Name, string Text)[] files)
        {
            var zipStream = new MemoryStream();
            // leaveOpen is true: disposing the archive writes the zip's central directory but
            // keeps the MemoryStream open for the caller.
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                // Prepend puts the instructions entry first, before the caller's files.
                foreach (var (name, text) in files.Prepend((BulkCommon.BasicInstructions, instructions)))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        // A null text makes the entry hold its own name, so ("a.txt", null) yields
                        // an entry whose content is "a.txt".
                        writer.Write(text ?? name);
                    }
                }
            }
            // Rewound so whoever reads the stream next starts at the first byte of the zip.
            zipStream.Position = 0;
            return zipStream;
        }

        /// <summary>
        /// Packages the three files the default instructions upload or reference, so a failure
        /// comes only from the rewritten instruction text.
        /// </summary>
        private ParseAndValidateResult Validate(string instructions)
        {
            var zip = Package(instructions, ("p17app.hex", null), ("a.txt", null), ("cfg.json", null));
            // The discarded out value is not needed for these checks.
            return BulkParserHelper.ParseAndValidateBulkFile(new ZipArchive(zip, ZipArchiveMode.Read), _parameterManager, _deviceIndexer, LogManager.GetLogger<BulkOperationsTests>(), out _);
        }

        [Fact]
        public void ValidPackageGivesOneStagePerOperationOrder()
        {
            var result = Validate(Instructions);

            Assert.True(result.ValidationSuccess, result.ValidationResponse);
            Assert.Equal("Update", result.DescriptionHeader);
            // One stage per OperationOrder: reprogram, three file operations, the parameter set
            // and the config file give 6.
            Assert.Equal(6, result.Stages.Count);
            Assert.StartsWith("Stage 1: Reprogram controller 0 with p17app.hex", result.Stages[0]);
            // The stage names in StageUpdates must match the plain Stages list one for one and in
            // the same order.
            Assert.Equal(result.Stages, result.StageUpdates.Stages.ConvertAll(x => x.StageName));
        }

        /// <summary>
        /// Each row makes one edit: order 6 becomes 7 and leaves a gap; the upload names a file not
        /// in the zip; parameter Id 6 is not in the configuration; dropping the opening bracket
        /// makes the JSON malformed.
        /// </summary>
        [Theory]
        [InlineData("\"OperationOrder\": 6", "\"OperationOrder\": 7", "InvalidOperationOrder")]
        [InlineData("a.txt\" ]", "missing.txt\" ]", "MissingFile")]
        [InlineData("\"Id\": 5", "\"Id\": 6", "MissingAppConfig")]
        [InlineData("\"ReprogramInstructions\": [", "\"ReprogramInstructions\": ", "JsonSerializationException")]
        public void BrokenPackageFailsValidation(string from, string to, string code)
        {
            var result = Validate(Instructions.Replace(from, to));

            Assert.False(result.ValidationSuccess);
            // The response must begin with the error code, whatever detail follows it.
            Assert.StartsWith(code, result.ValidationResponse);
        }

        [Fact]
        public void ProgressBeforeTheFirstStepAndSkipBeforeARunAreHarmless()
        {
            // A single stage; no step has been started, so its step list begins empty.
            var stageUpdates = new StageUpdates(new List<string> { "Stage 1: Download" });
            // StepIndex -1 refers to no step; reporting progress 0 and then 1 for it must not
            // create a step.
            stageUpdates.Update(new StepUpdateEvent { StageIndex = 0, StepIndex = -1, Progress = 0f });
            stageUpdates.Update(new StepUpdateEvent { StageIndex = 0, StepIndex = -1, Progress = 1f });
            Assert.Empty(stageUpdates.Stages[0].Steps);

            // SkipNextStep on a manager that has never run, with null for two constructor
            // arguments; the test only requires that it does not throw.
            new BulkOperationsManager(_deviceIndexer, null, null, _parameterManager, new LogProvider()).SkipNextStep();
        }
    }

    /// <summary>
    /// A bulk zip run to the end through the BulkOperationsManager 016 WorkerFactory builds, against the simulated
    /// controllers: reprogram, upload, download and delete on controller index 2, a parameter set on index 0, a config file.
    /// </summary>
    [Collection(DeviceCollection.Name)]
    public class BulkOperationsDeviceTests
    {
        private readonly DeviceFixture _fixture;

        public BulkOperationsDeviceTests(DeviceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task BulkZipRunsToTheEnd()
        {
            // Nothing below is meaningful if the fixture failed to bring the simulated devices up.
            Assert.True(_fixture.DevicesUp);
            // Single throws unless exactly one simulated controller has this serial number.
            var controller = _fixture.Simulator.Controllers.Single(c => c.SerialNumber == "SIM-TCP-0002");
            // b.txt is there to be downloaded; c.txt and d.txt are there to be deleted.
            File.WriteAllText(Path.Combine(controller.FilesFolder, "b.txt"), "on the controller");
            File.WriteAllText(Path.Combine(controller.FilesFolder, "c.txt"), "to delete");
            File.WriteAllText(Path.Combine(controller.FilesFolder, "d.txt"), "to delete");
            var bulk = (BulkOperationsManager)_fixture.Factory.GetBulkOperationsManager();
            // The internal reboot wait is shortened to 50 ms so the reprogram stage does not stall
            // the test.
            bulk._controllerRebootWaitms = 50;
            // The instructions of the validation tests, aimed at controller 2 (platform 1) and parameter 100 of controller 0.
            var instructions = BulkOperationsTests.Instructions.Replace("\"ControllerIndex\": 0,", "\"ControllerIndex\": 2,").Replace("\"Id\": 5", "\"Id\": 100")
                .Replace("\"c.txt\" ]", "\"c.txt\", \"d.txt\" ]");
            // Whether each step was complete when it was first reported.
            var firstReports = new Dictionary<(int, int), bool>();
            // TryAdd keeps only the first report for each (stage, step) pair, so later completion
            // reports do not overwrite it.
            EventHandler<StepUpdateEvent> record = (sender, e) => firstReports.TryAdd((e.StageIndex, e.StepIndex), e.StepComplete);
            bulk.BulkUpdateProgressEvent += record;

            // The zip carries p1app.hex, an upload body for a.txt and "{}" as the config file.
            var result = await bulk.ExecuteBulkUpdate(BulkOperationsTests.Package(instructions,
                ("p1app.hex", ReprogrammingTests.Image), ("a.txt", "uploaded"), ("cfg.json", "{}")), CancellationToken.None);
            // Unsubscribed so the handler does not stay on the manager that the factory hands out.
            bulk.BulkUpdateProgressEvent -= record;

            Assert.True(result.ValidationSuccess, result.ValidationResponse);
            Assert.Empty(result.StageUpdates.StageDetails.StepFailedDetails);
            // Every step of every stage must have finished, with the stage and step names as the
            // failure message.
            Assert.All(result.StageUpdates.Stages, stage => Assert.All(stage.Steps, step => Assert.True(step.StepComplete, stage.StageName + " / " + step.StepName)));
            // A stage with no steps would pass the previous check vacuously, so each stage must
            // also have at least one step.
            Assert.All(result.StageUpdates.Stages, stage => Assert.NotEmpty(stage.Steps));

            // The reprogram wrote the image, whose first four bytes are 0, 1, 2, 3, at that
            // address.
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, controller.ReadProgram(0x08000000, 4));
            Assert.Equal("uploaded", File.ReadAllText(Path.Combine(controller.FilesFolder, "a.txt")));
            // Both files named by the delete instruction must be gone.
            Assert.False(File.Exists(Path.Combine(controller.FilesFolder, "c.txt")));
            Assert.False(File.Exists(Path.Combine(controller.FilesFolder, "d.txt")));
            // Stage index 3 is the delete (order 4); its step at index 1 was first reported while
            // not yet complete.
            Assert.False(firstReports[(3, 1)]);
            // The parameter write of "12" must arrive as the two bytes BitConverter gives for the
            // ushort 12.
            Assert.Equal(BitConverter.GetBytes((ushort)12), _fixture.Simulator.Controllers[0].GetParameterValue(100));
            // Downloaded files come back as one generated data named Downloads, itself a zip with
            // one entry per file.
            var downloads = new ZipArchive(Assert.Single(result.GeneratedDatas, d => d.DataName == "Downloads").DataStream);
            Assert.Equal("on the controller", new StreamReader(Assert.Single(downloads.Entries).Open()).ReadToEnd());
            // The config file in the package is returned as generated data, flagged IsConfigFile,
            // with its text unchanged.
            Assert.Equal("{}", new StreamReader(Assert.Single(result.GeneratedDatas, d => d.IsConfigFile).DataStream).ReadToEnd());
        }
    }
}
