/*
 * Takes configuration JSON, deserializes it into an ApplicationConfiguration and checks it against
 * a fixed series of structural rules. When it passes, writes it into the config directory as
 * Name_VVersion.json so it can later be loaded by name and version. StoreConfigFile drives the
 * flow: ParseConfigFileData, then ValidateConfig, then RenameConfigFile, then the write. Each
 * failure stops the flow and is reported through an AppConfigResult code instead of an exception.
 * The loading methods read a file back, log any error and return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using RenviRio.Communication;
using Newtonsoft.Json;
using Common.Logging;

namespace RenviRio.Parameters.ApplicationConfig.AppConfigProvider
{
    public static class AppConfigFactory
    {
        /// <summary>
        /// Splits a stored file name into the part before _V and a three-part dotted version; the
        /// pattern is not anchored, so for Pump_V1.2.3.json group 1 is Pump, group 3 is 1.2.3 and
        /// the extension is not looked at.
        /// </summary>
        private const String ConfigFilePattern = @"(.+)(_V)(\d+\.\d+\.\d+)";
        /// <summary>
        /// Subfolder of the config directory that receives an existing file displaced by a newly
        /// stored file of the same name and version.
        /// </summary>
        private const string OldConfigFilesFolder = "old";

        /// <summary>
        /// Returns the outcome code and, on success, the path written; appConfig starts as the
        /// built-in default and is replaced by the parsed configuration as soon as validation
        /// passes.
        /// </summary>
        public static AppConfigResult StoreConfigFile(string fileName, string fileData,
            string configDirPath, ILog logger, out ApplicationConfiguration appConfig)
        {
            appConfig = GetDefaultConfiguration();
            var appConfigResult = new AppConfigResult();

            var parsedNewConfig = ParseConfigFileData(fileData, logger);
            if (parsedNewConfig != null)
            {
                appConfigResult = ValidateConfig(parsedNewConfig);
                if (appConfigResult.ResultCode == AppConfigResultCode.Success)
                {
                    // Assigned before the write, so if writing fails the caller still receives the
                    // parsed configuration while the result carries the write error code.
                    appConfig = parsedNewConfig;
                    // rename file with correct app name and version (if it isn't already correct)
                    var newFileName = RenameConfigFile(fileName, parsedNewConfig, configDirPath);

                    //store new file for future uses
                    var newConfigFile = Path.Combine(configDirPath, newFileName);
                    // StreamWriter truncates a file already at this path; when the given name
                    // already matched, nothing was moved to the old folder first. WriteLine adds a
                    // line terminator after the data.
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(newConfigFile))
                        {
                            sw.WriteLine(fileData);
                        }

                        // FilePath is set only after the writer has been closed without an
                        // exception.
                        appConfigResult.FilePath = newConfigFile;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"AppConfigFactory.StoreConfigFile: Exception Occured when Writing to " +
                                    $"{newConfigFile} {ex.Message}");
                        appConfigResult = new AppConfigResult
                        {
                            ResultCode = AppConfigResultCode.AppConfigFileWriteError,
                            Message =
                                "Json Deserialization Failed!"
                        };
                    }
                }
                else
                {
                    logger.Warn($"AppConfigFactory.StoreConfigFile: {appConfigResult.ResultCode.ToString()}: Config Validation Failed.");
                    appConfigResult.FilePath = "";
                }
            }
            else
            {
                appConfigResult = new AppConfigResult
                {
                    ResultCode = AppConfigResultCode.AppConfigJsonDeserializationError,
                    Message = "Json Deserialization Failed!",
                    FilePath = ""
                };
                logger.Warn(appConfigResult);
            }

            return appConfigResult;
        }

        /// <summary>
        /// Returns null when the JSON cannot be deserialized; the exception is logged rather than
        /// rethrown, and StoreConfigFile turns the null into a deserialization error code.
        /// </summary>
        private static ApplicationConfiguration ParseConfigFileData(string fileData, ILog logger)
        {
            ApplicationConfiguration parsedNewConfig = null;
            try
            {
                parsedNewConfig = JsonConvert.DeserializeObject<ApplicationConfiguration>(fileData);
            }
            catch (Exception ex)
            {
                logger.Warn($"AppConfigFactory.ParseConfigData {ex.Message}");
            }

            return parsedNewConfig;
        }
        
        /// <summary>
        /// Keeps the caller's file name only when it is a plain name whose name and version parts
        /// equal the configuration's; otherwise builds Name_VVersion.json, so upload.json for name
        /// Pump and version 1.2.3 becomes Pump_V1.2.3.json.
        /// </summary>
        private static string RenameConfigFile(string fileName, ApplicationConfiguration appConfig, string configDirPath)
        {
            var newFileName = fileName;

            var fileNameMatch = Regex.Match(fileName, ConfigFilePattern);
            if (!IsPlainFileName(fileName) || !fileNameMatch.Success || fileNameMatch.Groups[1].Value != appConfig.Name ||
                fileNameMatch.Groups[3].Value != appConfig.Version)
            {
                newFileName = $"{appConfig.Name}_V{appConfig.Version}.json";
                var matchPath = Path.Combine(configDirPath, newFileName);

                //If the file already exists, move old versions to new sub-folder
                if (File.Exists(matchPath))
                {
                    // When the target name is taken, the existing file is moved into the old
                    // subfolder under the same name with a yyyyMMddHHmmss timestamp appended, so
                    // the new write does not replace it.
                    var oldFileSuffix = $"{appConfig.Name}_V{appConfig.Version}-{DateTime.Now:yyyyMMddHHmmss}.json";
                    // CreateDirectory leaves an existing folder as it is, so it can run before
                    // every move.
                    Directory.CreateDirectory(Path.Combine(configDirPath, OldConfigFilesFolder));
                    File.Move(Path.Combine(configDirPath, newFileName),
                        Path.Combine(configDirPath, OldConfigFilesFolder, oldFileSuffix));
                }
            }

            return newFileName;
        }

        /// <summary>
        /// Validates the ApplicationConfiguration as valid or not
        /// </summary>
        /// <param name="appConfig"></param>
        /// <returns>valid or not result, file name for config</returns>
        private static AppConfigResult ValidateConfig(ApplicationConfiguration appConfig)
        {
            // Checks run in a fixed order and the first failure is returned. Name and Version must
            // also be usable inside a file name, because RenameConfigFile builds the stored name
            // from them.
            if (string.IsNullOrEmpty(appConfig.Name) || string.IsNullOrEmpty(appConfig.Version) ||
                !IsPlainFileName(appConfig.Name) || !IsPlainFileName(appConfig.Version))
            {
                return new AppConfigResult
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationInvalidNameOrVersion,
                    Message = "Invalid Name or Version"
                };
            }

            // Exactly one ParametersPage config, and below exactly one LiveDataPage config, must
            // have no ParentCategory; zero or two roots of either kind fail.
            var rootParameterConfigs = appConfig.Configs.Where(x => x.PageType == PageType.ParametersPage && x.ParentCategory == null);
            
            if (rootParameterConfigs.Count() != 1)
            {
                return new AppConfigResult
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationRootParameterConfigNotFound,
                    Message = "The root ParameterPage Config was not found, there must be ONE Config with no ParentCategory"
                };
            }

            if (appConfig.Configs.Count(x => x.PageType == PageType.LiveDataPage && x.ParentCategory == null) != 1)
            {
                return new AppConfigResult
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationRootLiveDataConfigNotFound,
                    Message = "The root LiveDataPage Config was not found, there must be ONE Config with no ParentCategory"
                };
            }

            // Every child must name a parent whose Category matches and whose PageType is the
            // same, so a parameters config cannot hang under a live data category.
            foreach (var config in appConfig.Configs)
            {
                if (config.ParentCategory != null)
                {
                    var hasParent = appConfig.Configs.Any(
                                x => x.Category == config.ParentCategory && x.PageType == config.PageType);

                    if (!hasParent)
                    {
                        return new AppConfigResult
                        {
                            ResultCode = AppConfigResultCode.AppConfigValidationParentConfigNotFound,
                            Message = $"The config '{config.Category}' does not have a valid ParentCategory"
                        };
                    }
                }
            }

            // Parameters are grouped by ParameterId; any group larger than one fails, and the
            // message lists the Id of each duplicated key.
            if (appConfig.Parameters.GroupBy(x => x.Description.ParameterId).Any(g => g.Count() > 1))
            {
                var duplicatedParameters =
                    appConfig.Parameters.GroupBy(x => x.Description.ParameterId).Where(g => g.Count() > 1).Select(y => y.Key.Id).ToList();
                return new AppConfigResult
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationDuplicateParameter,
                    Message = "The following parameters were found at least twice in the config file, there must not be any duplicate parameters: " + String.Join(", ", duplicatedParameters)
                };
            }

            // Every UserDefinedByteArray parameter needs a ByteArrayDescriptor with a
            // MemberDescriptions list, or validation stops here.
            var userDefinedByteArrayParameters = appConfig.Parameters.Where(param => param.Description.ParameterType == ParameterType.UserDefinedByteArray);
            foreach (var userDefinedParameter in userDefinedByteArrayParameters)
            {
                if (userDefinedParameter.Description.ByteArrayDescriptor?.MemberDescriptions == null)
                {
                    return new AppConfigResult
                    {
                        ResultCode = AppConfigResultCode.AppConfigValidationInvalidUserDefinedByteArray,
                        Message = $"The UserDefinedByteArray parameter: {userDefinedParameter.Description.ParameterId?.ToString()} must contain a ByteArrayDescriptor and MemberDescriptions"
                    };

                }
                
                var memberDescriptions = userDefinedParameter.Description.ByteArrayDescriptor.MemberDescriptions;
                for (var i = 0; i < memberDescriptions.Count; i++)
                {
                    var memberDescription = memberDescriptions[i].Description;
                    var memberDescriptionStartByteIndex = memberDescriptions[i].ByteIndex;
                    // A member's span runs from its ByteIndex to the next member's ByteIndex, and
                    // the last member's span runs to NumberOfBytes. With 8 bytes and members at 0,
                    // 4 and 6 the spans are 4, 2 and 2, so members have to be listed in ascending
                    // ByteIndex order.
                    var memberDescriptionNumberOfBytes =
                        (i < memberDescriptions.Count - 1
                            ? memberDescriptions[i + 1].ByteIndex
                            : userDefinedParameter.Description.ByteArrayDescriptor.NumberOfBytes)
                        - memberDescriptionStartByteIndex;

                    
                    // A string member may fill any span; every other member's estimated size must
                    // equal its span exactly, or the parameter fails.
                    if (memberDescription.ObjectType == typeof(string) ||
                        ParameterHelper.GetEstimateObjectSize(memberDescription)  == memberDescriptionNumberOfBytes)
                    {
                        continue;
                    }
                    
                    return new AppConfigResult
                    {
                        ResultCode = AppConfigResultCode.AppConfigValidationInvalidUserDefinedByteArray,
                        Message = $"The UserDefinedByteArray parameter: {userDefinedParameter.Description.ParameterId?.ToString()} has an invalid ByteIndex"
                    };
                }
            }

            // Comparing the distinct count with the full count detects any ControllerIndex used by
            // more than one DeviceMap.
            if (appConfig.DeviceMaps.Select(x => x.ControllerIndex).Distinct().Count() !=
                appConfig.DeviceMaps.Select(x => x.ControllerIndex).Count())
            {
                return new AppConfigResult
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationDuplicateDeviceMaps,
                    Message = "There are two or more DeviceMaps with the same ControllerIndex"
                };
            }

            // ExpectedTcpDevices is optional; when it is present, every Address must parse as
            // IPv4.
            if (appConfig.ExpectedTcpDevices != null)
            {
                if (appConfig.ExpectedTcpDevices.Any(tcpDevice => !IsValidIPv4(tcpDevice.Address)))
                {
                    return new AppConfigResult
                    {
                        ResultCode = AppConfigResultCode.AppConfigValidationInvalidTcpIP,
                        Message = "There is an invalid IP v4 address listed in ExpectedTcpDevices"
                    };
                }
            }

            return new AppConfigResult
            {
                ResultCode = AppConfigResultCode.Success
            };
        }
        
        private static bool IsPlainFileName(string name)
        {
            // Rejects null, empty and any name containing a character from
            // Path.GetInvalidFileNameChars, which includes '/' on every platform.
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private static bool IsValidIPv4(string input)
        {
            // IPAddress.TryParse also accepts IPv6 text, so the address family is checked as well.
            if (IPAddress.TryParse(input, out IPAddress ipAddress))
            {
                // Only accept IPv4
                return ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Retrieves the Application Config by a filepath
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>App Config or Null</returns>
        public static ApplicationConfiguration GetAppConfigByFilePath(string filePath, ILog logger)
        {
            // A missing file, bad JSON or any other exception is logged and leaves null as the
            // result.
            ApplicationConfiguration appConfig = null;

            try
            {
                appConfig = JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(filePath));
            }
            catch (FileNotFoundException)
            {
                logger.Warn($"AppConfigFactory.GetAppConfigByFilePath : Incorrect Config Path {filePath}");
            }
            catch (JsonSerializationException jsonSerializationException)
            {
                logger.Warn(
                    $"AppConfigFactory.GetAppConfigByFilePath : Invalid Json Data {jsonSerializationException.Message}");
            }
            catch (Exception ex)
            {
                logger.Warn($"Exception in AppConfigFactory.GetAppConfigByFilePath {ex.Message}");
            }

            return appConfig;
        }


        /// <summary>
        /// Retrieves the Application Config by a configName and Config Version.
        /// </summary>
        /// <param name="configName"></param>
        /// <param name="version"></param>
        /// <param name="configDirPath"></param>
        /// <param name="logger"></param>
        /// <returns>AppConfig or Null</returns>
        public static ApplicationConfiguration GetAppConfigByConfigNameAndVersion(string configName,
            string version, string configDirPath, ILog logger)
        {
            // Builds the same Name_VVersion.json name that StoreConfigFile writes, so Pump and
            // 1.2.3 give Pump_V1.2.3.json inside configDirPath.
            return GetAppConfigByFilePath(Path.Combine(configDirPath, configName + "_V" + version + ".json"), logger);
        }

        /// <summary>
        /// Returned through StoreConfigFile's out parameter when nothing valid was parsed. It has
        /// one root config for each page type, matching the root rules in ValidateConfig.
        /// </summary>
        private static ApplicationConfiguration GetDefaultConfiguration()
        {
            return new ApplicationConfiguration
            {
                WindowTitle = "Wind Tools",
                Name = "Default",
                Version = "1.0.0",
                ImageName = "Default_Logo",
                Features = new FeatureConfig
                {
                    Parameters = true,
                    Reprogramming = true,
                    DateTime = true,
                    DataLogging = true,
                    Files = true,
                    LiveData = true,
                    Messages = true,
                    EventLogging = true,
                    BulkUpdate = true,
                    TerminalAccess = true
                },
                Configs = new List<ApplicationParameterConfig>
                {
                    new ApplicationParameterConfig {PageType = PageType.ParametersPage, Category = "Parameters"},
                    new ApplicationParameterConfig {PageType = PageType.LiveDataPage, Category = "LiveData"}
                }
            };
        }
    }
}
