/*
 * Publishes device connection routes under /api-v1 and passes each request to the injected device
 * connection controller. Read routes return the controller's device lists serialized with
 * Json.NET. The update route validates a posted DeviceManagementModel before handing it to the
 * controller.
 */
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using WindToolsWebService.Models;
using WindToolsWebService.Controllers;

namespace WindToolsWebService.Modules
{
    public class DeviceConnectionModule : NancyModule
    {
        #region Fields

        private IDeviceConnectionManagerController _deviceConnectionManagerController;
        private Common.Logging.ILog _logger;

        #endregion

        #region Constructors

        public DeviceConnectionModule(IDeviceConnectionManagerController deviceConnectionManagerController, Common.Tools.ILogProvider logProvider)
        {
            // The logger is requested under the DeviceConnectionManagerController type, not this
            // module's type.
            _logger = logProvider.GetLogger<DeviceConnectionManagerController>();
            _deviceConnectionManagerController = deviceConnectionManagerController;

            Get(
                "/api-v1/devices", 
                    parameters => JsonConvert.SerializeObject(_deviceConnectionManagerController.GetDevices()));

            Get(
                "/api-v1/update-devices/status",
                    parameters => _deviceConnectionManagerController.ManuallyManagingDevices);

            Post(
                "/api-v1/update-devices", 
                    parameters =>
                    {
                        var deviceConnectionsModel = this.BindAndValidate<DeviceManagementModel>();
                        
                        // An invalid body is answered with 400 and the validation result, and the
                        // controller is not called.
                        if(!ModelValidationResult.IsValid)
                        {
                            return Negotiate
                                .WithStatusCode(HttpStatusCode.BadRequest)
                                .WithModel(ModelValidationResult);
                        }

                        _deviceConnectionManagerController.UpdateManagedDeviceConnections(deviceConnectionsModel);

                        // Returning a bare status code gives a 200 response with an empty body.
                        return HttpStatusCode.OK;
                    });

            Get(
                "/api-v1/devices/available-bluetooth-classic-paired-devices", 
                    parameters => JsonConvert.SerializeObject(_deviceConnectionManagerController.GetAvailableBluetoothClassicPairedDevices()));
        }

        #endregion
    }
}
