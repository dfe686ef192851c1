/*
 * Provides HTTP routes for reading and writing parameters, for controlling parameter polling, and
 * for exporting or importing parameter sets as JSON files. Most routes bind a List<ParameterModel>
 * from the body with BindAndValidate and return 400 with ModelValidationResult when validation
 * fails. Otherwise they pass the list to the parameters controller and serialize its result with
 * Json.NET. Export reads the parameters, writes them to parameters.json in a new temp folder named
 * by a GUID, and returns that GUID as the download key. Import reads an uploaded .json file,
 * checks that its parameters are configured, and then sets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Logging;
using Common.Tools;
using RenviRio.Parameters;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;

namespace WindToolsWebService.Modules
{
    public class ParametersModule:NancyModule
    {
        private IParametersController _parametersController;
        private IDeviceOperationsController _deviceOperationsController;
        private IFileOperationsController _fileOperationsController;
        private ILog _logger;

        public ParametersModule(IParametersController parametersController, IDeviceOperationsController deviceOperationsController, IFileOperationsController fileOperationsController, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<ParametersModule>();
            _parametersController = parametersController;
            _deviceOperationsController = deviceOperationsController;
            _fileOperationsController = fileOperationsController;

            Post("/api-v1/parameters/get", async (parameters, ct) =>
            {
                var models = this.BindAndValidate<List<ParameterModel>>();

                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest)
                        .WithModel(ModelValidationResult);
                }

                // GetParameters is awaited, and its result is serialized as the response body.
                return JsonConvert.SerializeObject(await _parametersController.GetParameters(models));
            });

            Post("/api-v1/parameters/set", async (parameters, ct) =>
            {
                var models = this.BindAndValidate<List<ParameterModel>>();

                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithModel(ModelValidationResult)
                        .WithStatusCode(HttpStatusCode.BadRequest);
                }

                return JsonConvert.SerializeObject(await _parametersController.SetParameters(models));
            });

            // The start and stop routes only toggle polling on the controller and always answer
            // 200, with no body to validate.
            Post("api-v1/parameters/poll/start", parameters =>
            {
                _parametersController.StartPollingParameters();
                return HttpStatusCode.OK;
            });

            Post("api-v1/parameters/poll/stop", parameters =>
            {
                _parametersController.StopPollingParameters();
                return HttpStatusCode.OK;
            });

            Post("/api-v1/parameters/poll/get", parameters =>
            {
                var parameterList = this.BindAndValidate<List<ParameterModel>>();

                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithModel(ModelValidationResult)
                        .WithStatusCode(HttpStatusCode.BadRequest);
                }

                // Polling is started on each call, before the requested list is applied, so this
                // route works without a prior call to poll/start.
                _parametersController.StartPollingParameters();

                return JsonConvert.SerializeObject(_parametersController.ApplyAndGetPolledParameters(parameterList));
            });

            Post("/api-v1/parameters/poll/set-values", parameters =>
            {
                var polledParameterRequests = this.BindAndValidate<List<ParameterModel>>();

                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithModel(ModelValidationResult)
                        .WithStatusCode(HttpStatusCode.BadRequest);
                }

                // As with poll/get, polling is started first so that the new values are applied
                // while polling is active.
                _parametersController.StartPollingParameters();

                return JsonConvert.SerializeObject(_parametersController.SetPolledParameterValues(polledParameterRequests));
            });

            Post("/api-v1/parameters/export", async (parameters, ct) =>
            {
                var models = this.BindAndValidate<List<ParameterModel>>();

                if (!ModelValidationResult.IsValid)
                {
                    return Negotiate.WithStatusCode(HttpStatusCode.BadRequest)
                        .WithModel(ModelValidationResult);
                }

                // Export reads the current values through the same GetParameters call as the get
                // route. It then converts each response back into a ParameterModel, so the file
                // holds the same shape that import deserializes.
                var results = await _parametersController.GetParameters(models);

                var parameterModels = new List<ParameterModel>();

                foreach (var response in results)
                {
                    parameterModels.Add(ParameterModel.Create(response));
                }

                // The GUID names a new temp subfolder and also becomes the DownloadKey.
                // GetTempFileName receives the same key to build the file path, so a later
                // download can find the file by that key.
                var guid = Guid.NewGuid().ToString();

                // Directory creation sits outside the try below, so only failures while writing
                // the file end up in ErrorNotes.
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), guid));

                var fileOperationsModel = new FileOperationsModel()
                {
                    DownloadKey = guid
                };

                try
                {
                    var response = JsonConvert.SerializeObject(parameterModels, Formatting.Indented);

                    File.WriteAllText(_fileOperationsController.GetTempFileName(guid, "parameters.json"), response);
                }
                catch (IOException exception)
                {
                    // On an IOException the route still returns 200 with the results. The client
                    // has to check DownloadFile.ErrorNotes to find out that no file was written.
                    fileOperationsModel.ErrorNotes = exception.ToString();
                }

                return JsonConvert.SerializeObject(new ParameterExportModel()
                {
                    DownloadFile = fileOperationsModel,
                    Results = results
                });
            });

            Post("/api-v1/parameters/import", async (parameters, ct) =>
            {
                // Only the first uploaded file is used. The extension comparison is
                // case-sensitive, so a name ending in ".JSON" is rejected with 400.
                var file = Context.Request.Files.FirstOrDefault();

                if(file == null || Path.GetExtension(file.Name) != ".json")
                {
                    return Negotiate.WithModel(new ErrorModel()
                        {
                            Url = Context.Request.Url,
                            StatusCode = HttpStatusCode.BadRequest,
                            ErrorMessage = "You must include a .json file in the request"
                        })
                        .WithStatusCode(HttpStatusCode.BadRequest);
                }

                // The list starts empty and is replaced by the deserialized content.
                List<ParameterModel> parameterModels = new List<ParameterModel>();

                using(var reader = new StreamReader(file.Value))
                {
                    // Only I/O and Json.NET read or serialization errors become a 400 that carries
                    // the exception text; any other exception propagates.
                    try
                    {
                        parameterModels = JsonConvert.DeserializeObject<List<ParameterModel>>(reader.ReadToEnd());
                    }
                    catch(Exception ex) when (ex is IOException || ex is JsonSerializationException || ex is JsonReaderException)
                    {
                        return Negotiate.WithModel(new ErrorModel()
                            {
                                Url = Context.Request.Url,
                                StatusCode = HttpStatusCode.BadRequest,
                                ErrorMessage = ex.ToString()
                            })
                            .WithStatusCode(HttpStatusCode.BadRequest);
                    }
                }

                // The imported list does not pass through BindAndValidate. Its only check is
                // whether every parameter named in it is configured, and if that fails the route
                // returns 400.
                if (!_parametersController.ValidateParametersExist(parameterModels))
                {
                    return Negotiate.WithModel(new ErrorModel()
                        {
                            Url = Context.Request.Url,
                            StatusCode = HttpStatusCode.BadRequest,
                            ErrorMessage = "Parameters not configured in Application Configuration"
                        })
                        .WithStatusCode(HttpStatusCode.BadRequest);
                }

                // When the check passes, the imported list is applied through the same
                // SetParameters call as the set route, and the result is serialized in the same
                // way.
                return JsonConvert.SerializeObject(await _parametersController.SetParameters(parameterModels));
            });
        }
    }
}
