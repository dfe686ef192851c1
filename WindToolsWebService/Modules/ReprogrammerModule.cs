/*
 * Exposes two HTTP routes: one starts reprogramming a device with an uploaded file, and one polls
 * reprogramming status using a Guid query value. The start route binds and validates a device
 * description and resolves it to a live connection. It then reads the first uploaded file fully
 * into memory and runs the reprogramming controller through ExecuteReprogramming, only while
 * holding the device lock. The lock is released in a finally block whatever the outcome. A device
 * that cannot be locked yields a failure model serialized with the default status code, not an
 * error status.
 */
using FluentValidation;
using RenviRio.Communication;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using Common.Tools;
using Common.Logging;
using System.Linq;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    public class ReprogrammerModule : NancyModule
    {
        IDeviceConnectionManagerController _deviceConnectionManagerController;
        IReprogrammingController _reprogrammingController;
        IDeviceOperationsController _deviceOperationsController;
        ILog _logger;

        public ReprogrammerModule(IDeviceConnectionManagerController deviceConnectionManagerController, IReprogrammingController reprogrammingController, IDeviceOperationsController deviceOperationsController, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<ReprogrammerModule>();
            _deviceConnectionManagerController = deviceConnectionManagerController;
            _reprogrammingController = reprogrammingController;
            _deviceOperationsController = deviceOperationsController;

            // A missing Guid query value gives 400 with an ErrorModel; otherwise the controller's
            // status model is serialized to JSON text and returned.
            Get("api-v1/reprogram/progress", parameters =>
            {
                if (Request.Query.Guid == null)
                {
                    return this.Negotiate.WithModel(new ErrorModel()
                    {
                        Url = Context.Request.Url,
                        StatusCode = HttpStatusCode.BadRequest,
                        ErrorMessage = "You must include the 'Guid' as a parameter",
                    }).WithStatusCode(HttpStatusCode.BadRequest);
                }

                var model = _reprogrammingController.GetReprogrammerStatus(Request.Query.Guid);
                return JsonConvert.SerializeObject(model);
            });
            

            Post("/api-v1/reprogram", async (parameters, ct) =>
            {
                // An invalid device description is returned with its validation result and 400
                // before any device lookup happens.
                var model = this.BindAndValidate<DeviceConnectionModel>();
                if (!ModelValidationResult.IsValid)
                    return this.Negotiate.WithModel(ModelValidationResult).WithStatusCode(HttpStatusCode.BadRequest);

                // No matching live connection gives 400 with an ErrorModel rather than 404.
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

                // Only the first uploaded file is used and any others are ignored. A request
                // without a file throws a ValidationException instead of returning a negotiated
                // 400, so the response depends on how the application handles that exception.
                var file = Context.Request.Files.FirstOrDefault();
                if (file == null)
                {
                    throw new ValidationException("You must include a file in the request");
                }

                byte[] fileContents;
                // Copying into a MemoryStream hands the controller a complete byte array,
                // independent of the request stream.
                using (var ms = new MemoryStream())
                {
                    file.Value.CopyTo(ms);
                    fileContents = ms.ToArray();
                }

                // The reprogramming call is wrapped in a lambda so that it runs only after
                // ExecuteReprogramming has obtained the device lock.
                return JsonConvert.SerializeObject(await ExecuteReprogramming(device, async () =>
                 {
                     return await _reprogrammingController.ReprogramController(device, fileContents, file.Name);
                 }));
            });
            
        }

        /// <summary>
        /// Starts from a failure model, so if LockDevice returns false that model is returned and
        /// func is never called. Once the lock is held, func's model replaces it. The device is
        /// released in finally even if func throws, and the exception still propagates to the
        /// route.
        /// </summary>
        async Task<object> ExecuteReprogramming(IDeviceConnection device, Func<Task<ReprogrammerModel>> func)
        {
            var result = new ReprogrammerModel()
            {
                Success = false,
                Message = "Could not complete reprogramming, device is currently in use.",
            };


            _logger.Info("Attempting to lock device " + device.DeviceInformation.SerialNumber);
            var isLocked = await _deviceOperationsController.LockDevice(device);
            if (isLocked)
            {
                try
                {
                    _logger.Info("Locked device, starting reprogram.");
                    result = await func();
                }
                finally
                {
                    _logger.Info("Releasing device " + device.DeviceInformation.SerialNumber);
                    _deviceOperationsController.ReleaseDevice(device);
                }
            }
            return result;
        }
    }
}
