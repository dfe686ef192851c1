/*
 * Exposes a log listener over HTTP, with routes to start and stop it, list the devices that have
 * logs available, and fetch one device's logs from a given timestamp. The listener is taken from
 * the injected controller once, in the constructor, so every route uses that same instance. The
 * getlogs route builds a device identifier from query values and validates it together with the
 * timestamp. If validation fails it returns 400 with the errors; otherwise it parses the
 * timestamp, asks the listener for the logs and returns them as a Json.NET string.
 */
using System;
using Common.Logging;
using Common.Tools;
using RenviRio.Communication;
using RenviRio.LoggingInterface;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;
using WindToolsWebService.Validators;

namespace WindToolsWebService.Modules
{
    public class LogListenerModule : NancyModule
    {
        private ILogListener _logListener;
        private ILog _logger;

        public LogListenerModule(ILogListenerController logListenerController, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<LogListenerModule>();

            _logListener = logListenerController.LogListener;

            Post("api-v1/logs/start", parameters =>
            {
                _logListener.Start();

                return HttpStatusCode.OK;
            });

            Post("api-v1/logs/stop", parameters =>
            {
                _logListener.Stop();

                return HttpStatusCode.OK;
            });

            Get("api-v1/logs/availablelogs", parameters =>
            {
                return JsonConvert.SerializeObject(_logListener.GetDevicesWithAvailableLogs());
            });

            Get("api-v1/logs/getlogs", parameters =>
            {
                // The TryParse result is ignored, so a missing or unmatched ConnectionType leaves
                // deviceConnectionType at its default value and still builds an identifier.
                Enum.TryParse<DeviceConnectionType>(Request.Query.ConnectionType, out DeviceConnectionType deviceConnectionType);
                var deviceIdentifier = new DeviceIdentifier(Request.Query.DeviceName, Request.Query.SerialNumber, deviceConnectionType);

                var model = new GetEventLogsModel() { DeviceId = deviceIdentifier, TimeStamp = Request.Query.TimeStamp };

                var validator = new LogListenerModuleValidator();

                // The result is stored on the module's ModelValidationResult so that the
                // negotiated 400 response can carry the validation errors.
                ModelValidationResult = validator.Validate(model);

                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest)
                        .WithModel(ModelValidationResult);
                }

                // DateTime.Parse runs only after validation has passed, and it reads the timestamp
                // under the current culture.
                var logs = _logListener.GetLogsFromDevice(deviceIdentifier, DateTime.Parse(Request.Query.TimeStamp));

                return JsonConvert.SerializeObject(logs);
            });
        }
    }
}
