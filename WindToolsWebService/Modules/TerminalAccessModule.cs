/*
 * Exposes a single POST route that opens terminal access to a device. The route validates and
 * resolves the device the same way the reprogramming route does, then calls ReleaseTerminal inside
 * ExecuteTerminalAccess. That method holds the device lock only for the duration of the
 * synchronous call. The route blocks on the returned task's Result before serializing the object
 * it produces.
 */
using Common.Logging;
using Common.Tools;
using RenviRio.Communication;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    public class TerminalAccessModule : NancyModule
    {
        IDeviceConnectionManagerController _deviceConnectionManagerController;
        ITerminalAccessController _terminalAccessController;
        IDeviceOperationsController _deviceOperationsController;
        ILog _logger;

        public TerminalAccessModule(IDeviceConnectionManagerController deviceConnectionManagerController, ITerminalAccessController terminalAccessController, IDeviceOperationsController deviceOperationsController, ILogProvider logProvider)
        {
            // The logger is requested for the DeviceConnectionManagerController type, so any
            // entries from this module appear under that name.
            _logger = logProvider.GetLogger<DeviceConnectionManagerController>();
            _deviceConnectionManagerController = deviceConnectionManagerController;
            _terminalAccessController = terminalAccessController;
            _deviceOperationsController = deviceOperationsController;

            Post("/api-v1/terminal", parameters =>
            {
                var model = this.BindAndValidate<DeviceConnectionModel>();
                if (!ModelValidationResult.IsValid)
                    return this.Negotiate.WithModel(ModelValidationResult).WithStatusCode(HttpStatusCode.BadRequest);

                var device = _deviceConnectionManagerController.GetDeviceConnection(model);
                if (device == null)
                {
                    return this.Negotiate.WithModel(new ErrorModel()
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "Device can not be found",
                    }).WithStatusCode(HttpStatusCode.BadRequest);
                }

                // ExecuteTerminalAccess returns a Task. Reading Result blocks the request thread
                // until locking and ReleaseTerminal finish, and an exception thrown inside
                // surfaces wrapped in an AggregateException.
                var result = ExecuteTerminalAccess(device, () =>
                {
                    return _terminalAccessController.ReleaseTerminal(device);
                });
                
                return JsonConvert.SerializeObject(result.Result);
            });
        }

        /// <summary>
        /// Returns func's result while holding the lock and releases the device in finally, even if
        /// func throws. If the lock is not obtained, it returns a ReprogrammerModel with Success
        /// false and a terminal-specific message, so callers get a different model type on failure
        /// than whatever func returns.
        /// </summary>
        async Task<object> ExecuteTerminalAccess(IDeviceConnection device, Func<object> func)
        {
            var errorResult = new ReprogrammerModel()
            {
                Success = false,
                Message = "Could not open terminal, device currently in use.",
            };

            var isLocked = await _deviceOperationsController.LockDevice(device);
            if (isLocked)
            {
                try
                {
                    return func();
                }
                finally
                {
                    _deviceOperationsController.ReleaseDevice(device);
                }
            }
            else
            {
                return errorResult;
            }
        }
    }
}
