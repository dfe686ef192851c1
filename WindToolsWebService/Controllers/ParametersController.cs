/*
 * Adapts ParameterModel lists to the parameter manager: each model contributes its ParameterId
 * and, for writes, its Value as text. One-off reads and writes go through GetRequest and
 * SetRequestByString. The polling path drives the manager's GetSetEngine: StartPollingParameters
 * first, then ApplyAndGetPolledParameters to choose and read the poll set,
 * SetPolledParameterValues to write without the bulk set, and StopPollingParameters at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Common.Tools;
using RenviRio.Parameters;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// Reads, writes and live-polls parameters through the parameter manager; values travel as
    /// text, the way bulk operations set them.
    /// </summary>
    public class ParametersController : IParametersController
    {
        private readonly IParameterManager _parameterManager;
        private readonly ILog _logger;

        public ParametersController(IParameterManager parameterManager, ILogProvider logProvider)
        {
            _parameterManager = parameterManager;
            _logger = logProvider.GetLogger<ParametersController>();
        }

        public Task<List<ParameterAsyncGetResult>> GetParameters(List<ParameterModel> parameters)
        {
            return _parameterManager.GetRequest(parameters.Select(x => x.ParameterId).ToList());
        }

        public Task<List<ParameterAsyncSetResult>> SetParameters(List<ParameterModel> parameters)
        {
            return _parameterManager.SetRequestByString(ToSetRequests(parameters));
        }

        /// <summary>
        /// Nothing else starts the live-data poll.
        /// </summary>
        public void StartPollingParameters()
        {
            _parameterManager.GetSetEngine.Start();
        }

        public void StopPollingParameters()
        {
            _parameterManager.GetSetEngine.Stop();
        }

        /// <summary>
        /// The requested ids become the poll set; the answer holds their current polled values.
        /// </summary>
        public List<ParameterModel> ApplyAndGetPolledParameters(List<ParameterModel> parameters)
        {
            // Ids keep the request order, so the answer follows it too.
            var ids = parameters.Select(x => x.ParameterId).ToList();
            _parameterManager.GetSetEngine.RequestParametersToPoll(ids);
            var models = new List<ParameterModel>();
            foreach (var id in ids)
            {
                // Takes the first engine parameter with a matching id. Ids the engine does not
                // hold are skipped, so the answer can be shorter than the request.
                var parameter = _parameterManager.GetSetEngine.Parameters.FirstOrDefault(x => x.Description.ParameterId == id);
                if (parameter != null)
                {
                    models.Add(ParameterModel.Create(parameter));
                }
            }
            return models;
        }

        public List<ParameterSynchronousSetResult> SetPolledParameterValues(List<ParameterModel> parameters)
        {
            return _parameterManager.SetRequestByStringWithoutBulkSet(ToSetRequests(parameters));
        }

        /// <summary>
        /// True when every parameter is held by the application configuration.
        /// </summary>
        public bool ValidateParametersExist(List<ParameterModel> parameters)
        {
            var known = _parameterManager.Parameters.Select(x => x.Description.ParameterId).ToList();
            // A null id counts as missing, and so does any id not found in the manager's parameter
            // list.
            var missing = parameters.Where(x => x.ParameterId is null || !known.Contains(x.ParameterId)).ToList();
            // Logs one warning for each missing model before answering.
            foreach (var model in missing)
            {
                _logger.Warn($"Parameter {model.ParameterId} is not in the application configuration");
            }
            return missing.Count == 0;
        }

        private static List<ParameterSetByStringRequest> ToSetRequests(List<ParameterModel> parameters)
        {
            // A null Value becomes a null string. Any other value is sent as its ToString text, so
            // a boxed 42 is sent as "42".
            return parameters.Select(x => new ParameterSetByStringRequest { ParameterId = x.ParameterId, ParameterValueString = x.Value?.ToString() }).ToList();
        }
    }
}
