/*
 * Exposes configuration management over HTTP under api-v1/configs and hands each operation to the
 * injected configuration controller. Successful routes return controller results serialized to
 * JSON strings with Json.NET. Failures go through Nancy content negotiation with status 400,
 * carrying either the model validation result or an ErrorModel. The set and import routes bind and
 * validate a ConfigurationModel first. The convert and import routes require an uploaded file with
 * a set extension, and export validates its route segments before streaming the stored file back
 * as a download.
 */
using System.IO;
using System.Linq;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Newtonsoft.Json;
using WindToolsService.Common;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;
using WindToolsWebService.Validators;

namespace WindToolsWebService.Modules
{
    public class ConfigurationModule : NancyModule
    {
        #region Fields

        private IConfigurationController _configurationController;

        #endregion

        #region Constructors

        public ConfigurationModule(IConfigurationController configurationController) 
        {
            _configurationController = configurationController;

            // Routes

            Get("api-v1/configs/current", 
                    parameters => JsonConvert.SerializeObject(_configurationController.AppConfig));

            Get("api-v1/configs/info/all", 
                    parameters => JsonConvert.SerializeObject(_configurationController.GetAvailableConfigs()));

            Get("api-v1/configs/info/current",
                    parameters => JsonConvert.SerializeObject(_configurationController.AppConfigInfo));

            Post("api-v1/configs/set",
                    parameters =>
                    {
                        // BindAndValidate fills ModelValidationResult as a side effect, so the
                        // check below must come after this call and reads that result rather than
                        // the returned model.
                        var configModel = this.BindAndValidate<ConfigurationModel>();

                        if(!ModelValidationResult.IsValid)
                        {
                            return Negotiate
                                .WithStatusCode(HttpStatusCode.BadRequest)
                                .WithModel(ModelValidationResult);
                        }

                        // The lookup matches on name alone, so a request naming an existing
                        // configuration passes whatever version it carries, unlike the export
                        // route, which matches name and version.
                        if(_configurationController.GetAvailableConfigs().Any(x => x.ConfigName == configModel.ConfigName) == false)
                        {
                            // An unknown configuration answers 400 rather than 404, with the
                            // request URL echoed in the ErrorModel.
                            return Negotiate
                                .WithModel(new ErrorModel
                                {
                                    Url = Context.Request.Url,
                                    StatusCode = HttpStatusCode.BadRequest,
                                    ErrorMessage = "Configuration could not be found"
                                })
                                .WithStatusCode(HttpStatusCode.BadRequest);
                        }

                        return JsonConvert.SerializeObject(_configurationController.SetAppConfig(configModel));
                    });
            
            Post("api-v1/configs/convert", 
                    parameters =>
                    {
                        // Only the first uploaded file is considered, and any further files in the
                        // request are ignored.
                        var configFile = Context.Request.Files.FirstOrDefault();

                        // Path.GetExtension includes the dot, and the != comparison is ordinal and
                        // case-sensitive, so "legacy.jcf" passes while "legacy.JCF" or a file with
                        // no extension is rejected.
                        if (configFile == null || Path.GetExtension(configFile?.Name) != ".jcf")
                        {
                            return Negotiate
                                .WithModel(new ErrorModel
                                {
                                    Url = Context.Request.Url,
                                    StatusCode = HttpStatusCode.BadRequest,
                                    ErrorMessage = "You must include a .jcf file in the request"
                                })
                                .WithStatusCode(HttpStatusCode.BadRequest);
                        }

                        return JsonConvert.SerializeObject(_configurationController.ConvertConfigFromLegacy(configFile.Name, configFile.Value));
                    });
            
            Post("api-v1/configs/import", 
                    parameters =>
                    {
                        // Model validation runs before the file check, so a request with an
                        // invalid model and no file reports the validation errors, not the missing
                        // file.
                        var configModel = this.BindAndValidate<ConfigurationModel>();

                        if(!ModelValidationResult.IsValid)
                        {
                            return Negotiate
                                .WithStatusCode(HttpStatusCode.BadRequest)
                                .WithModel(ModelValidationResult);
                        }
                        
                        var configFile = Context.Request.Files.FirstOrDefault();

                        if (configFile == null || Path.GetExtension(configFile?.Name) != ".json")
                        {
                            return Negotiate
                                .WithModel(new ErrorModel
                                {
                                    Url = Context.Request.Url,
                                    StatusCode = HttpStatusCode.BadRequest,
                                    ErrorMessage = "You must include a .json file in the request"
                                })
                                .WithStatusCode(HttpStatusCode.BadRequest);
                        }

                        return JsonConvert.SerializeObject(_configurationController.ImportConfig(configFile.Name, configFile.Value));
                    });
            
            Get("api-v1/configs/export/{ConfigName}/{Version}",
                    parameters =>
                    {
                        // Export has no request body to bind, so the model is built from the two
                        // route segments and validated by hand, and ModelValidationResult is
                        // assigned so the same validity check as the other routes applies.
                        var configModel = new ConfigurationModel 
                        {
                            ConfigName = parameters.ConfigName,
                            Version = parameters.Version
                        };

                        var validator = new ConfigurationModelValidator();
                        
                        ModelValidationResult = validator.Validate(configModel);

                        if(!ModelValidationResult.IsValid)
                        {
                            return Negotiate
                                .WithStatusCode(HttpStatusCode.BadRequest)
                                .WithModel(ModelValidationResult);
                        }

                        if(_configurationController.GetAvailableConfigs().Any(x => x.ConfigName == configModel.ConfigName && x.Version == configModel.Version) == false)
                        {
                            return Negotiate
                                .WithModel(new ErrorModel
                                {
                                    Url = Context.Request.Url,
                                    StatusCode = HttpStatusCode.BadRequest,
                                    ErrorMessage = "Configuration could not be found"
                                })
                                .WithStatusCode(HttpStatusCode.BadRequest);
                        }

                        // The stored file name is derived from the validated values, so ConfigName
                        // "Site" with Version 2 gives "Site_V2.json", which also becomes the
                        // download name.
                        var fileName = configModel.ConfigName + "_V" + configModel.Version + ".json";
                    
                        // The path is built by plain concatenation, so CONFIG_FILES_PATH must end
                        // with a separator. StreamResponse takes a factory, so the FileStream is
                        // only opened when the response body is written.
                        return
                            new StreamResponse(() => new FileStream(FilePaths.CONFIG_FILES_PATH + fileName, FileMode.Open), MimeTypes.GetMimeType(fileName))
                                .AsAttachment(fileName);
                    });

        }
        
        #endregion

    }
}
