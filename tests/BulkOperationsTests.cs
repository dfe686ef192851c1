using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
        private const string Instructions = @"{
  ""DescriptionHeader"": ""Update"", ""Description"": ""All kinds"",
  ""ReprogramInstructions"": [ { ""OperationOrder"": 1, ""ControllerIndex"": 0, ""FileName"": ""p17app.hex"" } ],
  ""FileOperationInstructions"": [
    { ""OperationOrder"": 2, ""ControllerIndex"": 0, ""FileOperation"": ""UploadAndOverwrite"", ""FileNames"": [ ""a.txt"" ] },
    { ""OperationOrder"": 3, ""ControllerIndex"": 0, ""FileOperation"": ""Download"", ""FileNames"": [ ""b.txt"" ] },
    { ""OperationOrder"": 4, ""ControllerIndex"": 0, ""FileOperation"": ""Delete"", ""FileNames"": [ ""c.txt"" ] } ],
  ""ParameterInstructions"": [ { ""OperationOrder"": 5, ""ParameterId"": { ""Id"": 5, ""ControllerIndex"": 0 }, ""ParameterOperation"": ""Set"", ""Value"": ""12"" } ],
  ""ConfigFileInstruction"": { ""OperationOrder"": 6, ""ConfigFilename"": ""cfg.json"" }
}";

        private sealed class LogProvider : ILogProvider
        {
            public ILog GetLogger<T>()
            {
                return LogManager.GetLogger<T>();
            }
        }

        private readonly TcpDeviceConnectionManager _connectionManager;
        private readonly IDeviceIndexer _deviceIndexer;
        private readonly IParameterManager _parameterManager;

        public BulkOperationsTests()
        {
            var logProvider = new LogProvider();
            var appConfig = new ApplicationConfiguration();
            appConfig.Parameters.Add(new Parameter { Description = new ParameterDescriptor { ParameterId = new ParameterId { Id = 5 }, Name = "Speed", ParameterType = ParameterType.Primitive, ObjectType = typeof(int) } });
            _connectionManager = new TcpDeviceConnectionManager(logProvider, new SocketFactory(PlatformSocketType.Console), new List<RenviRio.Communication.TcpDeviceConnectionInfo>(), new BackgroundThreadPollFactory());
            _deviceIndexer = new DeviceIndexer(appConfig.DeviceMaps, logProvider);
            _parameterManager = new ParameterManager(new ParameterGetSetEngine(new BackgroundThreadPollFactory(), _connectionManager, appConfig, _deviceIndexer, logProvider));
        }

        public void Dispose()
        {
            _connectionManager.Stop();
        }

        private ParseAndValidateResult Validate(string instructions, params string[] files)
        {
            var zipStream = new MemoryStream();
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(zip.CreateEntry(BulkCommon.BasicInstructions).Open()))
                {
                    writer.Write(instructions);
                }
                foreach (var file in files)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(file).Open()))
                    {
                        writer.Write(file);
                    }
                }
            }
            zipStream.Position = 0;
            return BulkParserHelper.ParseAndValidateBulkFile(new ZipArchive(zipStream, ZipArchiveMode.Read), _parameterManager, _deviceIndexer, LogManager.GetLogger<BulkOperationsTests>(), out _);
        }

        [Fact]
        public void ValidPackageGivesOneStagePerOperationOrder()
        {
            var result = Validate(Instructions, "p17app.hex", "a.txt", "cfg.json");

            Assert.True(result.ValidationSuccess, result.ValidationResponse);
            Assert.Equal("Update", result.DescriptionHeader);
            Assert.Equal(6, result.Stages.Count);
            Assert.StartsWith("Stage 1: Reprogram controller 0 with p17app.hex", result.Stages[0]);
            Assert.Equal(result.Stages, result.StageUpdates.Stages.ConvertAll(x => x.StageName));
        }

        [Theory]
        [InlineData("\"OperationOrder\": 6", "\"OperationOrder\": 7", "InvalidOperationOrder")]
        [InlineData("a.txt\" ]", "missing.txt\" ]", "MissingFile")]
        [InlineData("\"Id\": 5", "\"Id\": 6", "MissingAppConfig")]
        [InlineData("\"ReprogramInstructions\": [", "\"ReprogramInstructions\": ", "JsonSerializationException")]
        public void BrokenPackageFailsValidation(string from, string to, string code)
        {
            var result = Validate(Instructions.Replace(from, to), "p17app.hex", "a.txt", "cfg.json");

            Assert.False(result.ValidationSuccess);
            Assert.StartsWith(code, result.ValidationResponse);
        }

        [Fact]
        public void ProgressBeforeTheFirstStepAndSkipBeforeARunAreHarmless()
        {
            var stageUpdates = new StageUpdates(new List<string> { "Stage 1: Download" });
            stageUpdates.Update(new StepUpdateEvent { StageIndex = 0, StepIndex = -1, Progress = 0f });
            stageUpdates.Update(new StepUpdateEvent { StageIndex = 0, StepIndex = -1, Progress = 1f });
            Assert.Empty(stageUpdates.Stages[0].Steps);

            new BulkOperationsManager(_deviceIndexer, null, null, _parameterManager, new LogProvider()).SkipNextStep();
        }
    }
}
