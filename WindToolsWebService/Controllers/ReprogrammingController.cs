/*
 * Reprograms one device per call through a reprogrammer taken from the worker factory. It records
 * each run's ReprogrammerModel in a dictionary keyed by the device connection Guid, so
 * GetReprogrammerStatus can read the progress while ReprogramController is still awaiting.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Common.Logging;
using Common.Tools;
using RenviRio.Communication;
using RenviRio.Reprogramming;
using WindToolsService.Common;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// Runs one reprogramming per request and keeps the latest state of each device's run, keyed by
    /// the device's Guid, for the progress route.
    /// </summary>
    public class ReprogrammingController : IReprogrammingController
    {
        private readonly IWorkerFactory _workerFactory;
        private readonly ILog _logger;
        private readonly ConcurrentDictionary<string, ReprogrammerModel> _status = new ConcurrentDictionary<string, ReprogrammerModel>();

        public ReprogrammingController(IWorkerFactory workerFactory, ILogProvider logProvider)
        {
            _workerFactory = workerFactory;
            _logger = logProvider.GetLogger<ReprogrammingController>();
        }

        public async Task<ReprogrammerModel> ReprogramController(IDeviceConnection device, byte[] fileContents, string fileName)
        {
            var guid = DeviceConnectionModel.GetDeviceConnectionGuid(device);
            var model = new ReprogrammerModel { ControllerIndex = _workerFactory.GetDeviceIndexer().GetIndex(device), Message = ReprogramState.NotStarted.ToString() };
            // Replaces any earlier run's model for the same device, so the status route starts
            // from NotStarted.
            _status[guid] = model;

            var reprogrammer = _workerFactory.GetReprogrammer();
            // The handler changes the same model instance held in the dictionary. Status takes the
            // whole percent, and Message becomes "state: status".
            reprogrammer.ReprogramStatusUpdate += (sender, e) =>
            {
                model.Status = e.PercentageComplete;
                model.Message = $"{e.CurrentState}: {e.CurrentStatus}";
            };

            _logger.Info($"Reprogramming {guid} with {fileName}");
            // Success is set only when the run ends; until then it keeps its default.
            model.Success = await reprogrammer.StartReprogramAsync(device, fileName, fileContents);
            return model;
        }

        public ReprogrammerModel GetReprogrammerStatus(string guid)
        {
            // A null or unknown guid returns null.
            return guid != null && _status.TryGetValue(guid, out var model) ? model : null;
        }
    }
}
