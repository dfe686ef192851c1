namespace WindToolsService.Common
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using RenviRio.Communication;
    using RenviRio.Parameters;
    using Newtonsoft.Json;

    /// <summary>
    /// A factory class that contains static methods that are used to retrieve and validate WindTools configs
    /// </summary>
    public static class AppConfigFactory
    {
        /// <summary>
        /// The pattern used to verify that the config file is named correctly
        /// [(.+)(_V)(\d+\.\d+\.\d+)]
        /// All characters(except for a new line)(with 1 or more occurences(as many occurences as possible))(followed by)_V(followed by )One or more digits seperated by periods(end of expression)
        /// </summary>
        private const string CONFIG_FILE_PATTERN = @"(.+)(_V)(\d+\.\d+\.\d+)";

        /// <summary>
        /// The foler name that contains old config files
        /// </summary>
        private const string OLD_CONFIG_FILES_FOLDER = "old";

        /// <summary>
        /// The pattern that checks for valid IP v4 addresses
        /// [^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$]
        /// Beginning of line(Match a range of char (0-9) OR Match a range of char (1-9, Followed by 0-9) OR Match 1 followed by 2 digits OR Match 2 followed by a character (0-4) seeded by (0-9) OR Match 25 followed by a charachter (0-5) )then "."three times(then again for last set) end of line
        /// </summary>
        private const string IPV4_PATTERN = @"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$";
        
        /// <summary>
        /// Gets the ApplicationConfig file by calling the Deserialize config method and checks if the name and verison are correct. If not, reformats the file to be correct.
        /// </summary>
        /// <param name="filePath">The path to the app config file</param>
        /// <param name="appConfig">The out var to return the app config</param>
        /// <returns>An enum of the exception codes</returns>
        public static AppConfigResult GetAppConfigByFileName(string filePath, out ApplicationConfiguration appConfig)
        {
            // Start from the default so callers always get a usable configuration back, even when
            // loading fails.
            appConfig = GetDefaultConfiguration();
            var newConfig = new ApplicationConfiguration();
            try
            {
                // An empty file or a JSON null gives no config, and is a parse failure like any other.
                newConfig = JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(filePath)) ?? throw new JsonSerializationException($"{filePath} holds no config");
            }
            catch (Exception ex) when (ex is IOException || ex is JsonSerializationException || ex is JsonReaderException)
            {               
                // On a read or parse failure, the file name stands in as the config name so the
                // caller can tell which file failed. The version is cleared because it could not
                // be read.
                appConfig.Name = Path.GetFileNameWithoutExtension(filePath);
                appConfig.Version = null;

                return new AppConfigResult()
                {
                    ResultCode = AppConfigResultCode.AppConfigJsonDeserializationError,
                    Message = ex.ToString()
                };
            }

            // The file name still carries its extension. The greedy first group takes everything
            // up to the last "_V". For example, "Turbine_V1.2.3.json" gives "Turbine" and "1.2.3",
            // and "A_V1.0.0_V2.0.0.json" gives "A_V1.0.0" and "2.0.0".
            Match match = Regex.Match(Path.GetFileName(filePath), CONFIG_FILE_PATTERN);
            
            // The name and version inside the file are authoritative. When the file name disagrees
            // with them, the file is renamed to match.
            if (!match.Success || match.Groups[1].Value != newConfig.Name || match.Groups[3].Value != newConfig.Version)
            {
                string formattedName = $"{newConfig.Name}_V{newConfig.Version}.json";

                // there may be a hidden config file that has the formatted name, if so, rename it so we can move our grossly incorrectly named file there
                if (File.Exists(Path.Combine(Path.GetDirectoryName(filePath), formattedName)))
                {
                    // The timestamp has one-second resolution, so the displaced file gets a
                    // distinct name in the old folder.
                    string hiddenFileMovedName = $"{newConfig.Name}_V{newConfig.Version}-{DateTime.Now.ToString("yyyyMMddHHmmss")}.json";
                    // CreateDirectory does nothing if the folder already exists.
                    Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(filePath), OLD_CONFIG_FILES_FOLDER));
                    // The file holding the target name is moved out first, because File.Move
                    // throws when the destination already exists.
                    File.Move(Path.Combine(Path.GetDirectoryName(filePath), formattedName), Path.Combine(Path.GetDirectoryName(filePath), OLD_CONFIG_FILES_FOLDER, hiddenFileMovedName));
                }
                // The rename happens before validation, so a file that then fails validation still
                // keeps its new name. The local filePath is not updated after the move.
                File.Move(filePath, Path.Combine(Path.GetDirectoryName(filePath), formattedName));
            }
            AppConfigResult result = ValidateConfig(newConfig);
            if (result.ResultCode == AppConfigResultCode.Success)
            {
                appConfig = newConfig;
                return result;
            }

            // On validation failure the default config is returned, but it carries the loaded name
            // and version so the caller can report which config was rejected.
            appConfig.Name = newConfig.Name;
            appConfig.Version = newConfig.Version;

            return result;
        }

        /// <summary>
        /// Gets the ApplicationConfig file by calling the Deserialize config method and checks if the name and verison are correct.
        /// </summary>
        /// <param name="configName">The configName of the desired app config</param>
        /// <param name="version">The version of the desired app config</param>
        /// <param name="appConfig">The out param to return the report of the creation of the app config</param>
        /// <returns>An enum of the exception codes</returns>
        public static AppConfigResult GetAppConfigByConfigNameAndVersion(string configName, string version, out ApplicationConfiguration appConfig)
        {
            // The requested name and version are preset so that every failure path, including file
            // not found, reports what was asked for.
            appConfig = GetDefaultConfiguration();
            appConfig.Name = configName;
            appConfig.Version = version;
            var newConfig = new ApplicationConfiguration();
            // Files follow the "{Name}_V{Version}.json" convention, for example
            // "Turbine_V1.2.3.json" under CONFIG_FILES_PATH.
            string filePath = Path.Combine(FilePaths.CONFIG_FILES_PATH, $"{configName}_V{version}.json");
            if (!File.Exists(filePath))
            {
                return new AppConfigResult()
                {
                    ResultCode = AppConfigResultCode.AppConfigFileNotFound,
                    Message = $"{filePath} was not found"
                };
            }
            // The read can still fail after the existence check, for example if the file is
            // removed in between. Such IO errors are reported as deserialization errors.
            try
            {
                // An empty file or a JSON null gives no config, and is a parse failure like any other.
                newConfig = JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(filePath)) ?? throw new JsonSerializationException($"{filePath} holds no config");
            }
            catch (Exception ex) when (ex is IOException || ex is JsonSerializationException || ex is JsonReaderException)
            {
                return new AppConfigResult()
                {
                    ResultCode = AppConfigResultCode.AppConfigJsonDeserializationError,
                    Message = ex.ToString()
                };
            }

            // Unlike GetAppConfigByFileName, this method never renames the file, because it was
            // found by its formatted name.
            AppConfigResult result = ValidateConfig(newConfig);
            if (result.ResultCode == AppConfigResultCode.Success)
            {
                appConfig = newConfig;
                return result;
            }

            appConfig.Name = newConfig.Name;
            appConfig.Version = newConfig.Version;

            return result;
        }

        /// <summary>
        /// Checks if an ApplicationConfiguration is valid (contains no invalid configuration)
        /// </summary>
        /// <param name="appConfig">The ApplicationConfiguration object to checl</param>
        /// <returns>An AppConfigResult with a success flag and any message</returns>
        public static AppConfigResult ValidateConfig(ApplicationConfiguration appConfig)
        {
            // make sure there is only one (and at least one) root ParameterPage config
            if (appConfig.Configs.Where(x => x.PageType == PageType.ParametersPage && x.ParentCategory == null).Count() != 1)
            {
                // A count other than one covers both a missing root and more than one root.
                return new AppConfigResult()
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationRootParameterConfigNotFound,
                    Message = "The root ParameterPage Config was not found, there must be ONE Config with no ParentCategory"
                };
            }

            // make sure there is only one (and at least one) root LiveDataPage config
            if (appConfig.Configs.Where(x => x.PageType == PageType.LiveDataPage && x.ParentCategory == null).Count() != 1)
            {
                return new AppConfigResult()
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationRootLiveDataConfigNotFound,
                    Message = "The root LiveDataPage Config was not found, there must be ONE Config with no ParentCategory"
                };
            }

            // make sure that all parentCategories exist somewhere in the config
            foreach (ApplicationParameterConfig config in appConfig.Configs)
            {
                // A parent must exist on the same PageType. A LiveDataPage category of the same
                // name does not satisfy a ParameterPage parent.
                if (config.ParentCategory != null && !appConfig.Configs.Any(x => x.Category == config.ParentCategory && x.PageType == config.PageType))
                {
                    return new AppConfigResult()
                    {
                        ResultCode = AppConfigResultCode.AppConfigValidationParentConfigNotFound,
                        Message = $"The config '{config.Category}' does not have a valid ParentCategory"
                    };
                }
            }

            // make sure there are no duplicate parameters
            if (appConfig.Parameters.GroupBy(x => x.Description.ParameterId).Any(g => g.Count() > 1))
            {
                // Each duplicated id is listed once in the message, however many times it repeats.
                var duplicatedParams = appConfig.Parameters.GroupBy(x => x.Description.ParameterId).Where(g => g.Count() > 1).Select(y => y.Key.Id).ToList();
                return new AppConfigResult()
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationDuplicateParameter,
                    Message = $"The following parameters were found at least twice in the config file, there must not be any duplicate parameters: {string.Join(", ", duplicatedParams)}"
                };
            }

            // check UserDefinedArray parameters
            foreach (Parameter param in appConfig.Parameters)
            {
                // if there are MemberParameters
                if (param.Description.ParameterType == ParameterType.UserDefinedByteArray)
                {
                    // make sure the array has ByteArrayDescriptor and MemberDescriptions list(even if 0)
                    if (param.Description.ByteArrayDescriptor == null || param.Description.ByteArrayDescriptor.MemberDescriptions == null)
                    {
                        return new AppConfigResult()
                        {
                            ResultCode = AppConfigResultCode.AppConfigValidationInvalidUserDefinedByteArray,
                            Message = $"The UserDefinedByteArray parameter: {param.Description.ParameterId.ToString()} must contain a ByteArrayDescriptor and MemberDescriptions"
                        };
                    }

                    // make sure each ByteIndex value properly reflects the expected size of the buffer
                    var members = param.Description.ByteArrayDescriptor.MemberDescriptions;
                    // Members are expected in ascending ByteIndex order. Each member's size is the
                    // gap to the next member's ByteIndex, and the last member runs to
                    // NumberOfBytes. For example, with NumberOfBytes 8 and ByteIndexes 0 and 4,
                    // both members are 4 bytes. An empty member list passes without any size
                    // check.
                    for (int i = 0; i < members.Count; i++)
                    {
                        var member = members[i].Description;
                        uint memberStart = members[i].ByteIndex;
                        uint memberEnd = (i < members.Count - 1 ? members[i + 1].ByteIndex : param.Description.ByteArrayDescriptor.NumberOfBytes);
                        // This is unsigned arithmetic, so a following index smaller than this one
                        // wraps to a very large value rather than going negative.
                        uint memberSize = memberEnd - memberStart;
                        // string members are skipped since their size in the buffer cannot be estimated
                        if (member.ObjectType != typeof(string) && RenviRio.Parameters.ParameterHelper.GetEstimateObjectSize(member) != memberSize)
                        {
                            return new AppConfigResult()
                            {
                                ResultCode = AppConfigResultCode.AppConfigValidationInvalidUserDefinedByteArray,
                                Message = $"The UserDefinedByteArray parameter: {param.Description.ParameterId.ToString()} has an invalid ByteIndex"
                            };
                        }
                    }
                }
            }

            // Ensure that no two DeviceIndexMaps have the same ControllerIndex
            if (appConfig.DeviceMaps.Select(x => x.ControllerIndex).Distinct().Count() != appConfig.DeviceMaps.Select(x => x.ControllerIndex).Count())
            {
                // Duplicates are detected by comparing the number of distinct ControllerIndex
                // values with the total number of maps.
                return new AppConfigResult()
                {
                    ResultCode = AppConfigResultCode.AppConfigValidationDuplicateDeviceMaps,
                    Message = $"There are two or more DeviceMaps with the same ControllerIndex"
                };
            }

            // Ensure that a valid IP is listed in ExpectedTcpDevices
            if (appConfig.ExpectedTcpDevices != null)
            {
                // When ExpectedTcpDevices is absent the check is skipped. An empty list passes.
                foreach (TcpDeviceConnectionInfo info in appConfig.ExpectedTcpDevices)
                {
                    if (!Regex.IsMatch(info.Address, IPV4_PATTERN))
                    {
                        return new AppConfigResult()
                        {
                            ResultCode = AppConfigResultCode.AppConfigValidationInvalidTcpIP,
                            Message = $"There is an invalid IP v4 address listed in ExpectedTcpDevices"
                        };
                    }
                }
            }
            
            // Checks run in a fixed order and only the first failure is returned, so that order
            // decides which code a config with several problems reports.
            return new AppConfigResult()
            {
                ResultCode = AppConfigResultCode.Success
            };
        }

        /// <summary>
        /// Creates a default application configuration
        /// The default is returned so that the the front end can navigate to the Configuration page and the user can select a configuration
        /// </summary>
        /// <returns>The default application configuration</returns>
        private static ApplicationConfiguration GetDefaultConfiguration()
        {
            // A new instance is built on every call, so callers may overwrite Name and Version
            // without affecting each other.
            return new ApplicationConfiguration()
            {
                WindowTitle = "Wind Tools",
                Name = "Default",
                Version = "1.0.0",
                ImageName = "Default_Logo",
                Features = new FeatureConfig()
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
                Configs = new System.Collections.Generic.List<ApplicationParameterConfig>() {
                    new ApplicationParameterConfig() {
                        // The default has exactly one root ParameterPage config and one root
                        // LiveDataPage config, matching the root rules in ValidateConfig.
                        PageType = PageType.ParametersPage,
                        Category = "Parameters",
                    },
                    new ApplicationParameterConfig() {
                        PageType = PageType.LiveDataPage,
                        Category = "LiveData",
                    }
                }
            };
        }
    }
}
