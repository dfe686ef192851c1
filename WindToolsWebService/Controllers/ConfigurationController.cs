/*
 * Manages which application configuration is active, along with the config files stored in the
 * configuration folder. The active config lives on the shared worker factory, so switching it here
 * changes what every component reading the factory sees, while AppConfigInfo keeps a summary model
 * for callers. Configs enter the folder by import or by converting a legacy XML file. Converted
 * files are named Name_V{Version}, the pattern SetAppConfig searches when no version is given.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenviRio.Parameters;
using Newtonsoft.Json;
using WindToolsService.Common;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
	public class ConfigurationController : IConfigurationController
	{
		public ConfigurationController(IWorkerFactory workerFactory, Common.Tools.ILogProvider logProvider)
		{
			_logger = logProvider.GetLogger<ConfigurationController>();

			_workerFactory = workerFactory;
			// The summary is taken from the factory's config at construction, and only a
			// successful SetAppConfig replaces it afterwards.
			AppConfigInfo = new ConfigurationModel()
			{
				ConfigName = _workerFactory.AppConfig.Name,
				ImageName = _workerFactory.AppConfig.ImageName,
				Version = _workerFactory.AppConfig.Version,
				SoftwarePartNumber = _workerFactory.AppConfig.SoftwarePartNumber,
			};

			// These settings are used only when writing converted configs: output is indented and
			// null properties are omitted.
			_jsonSerializerSettings = new JsonSerializerSettings()
			{
				Formatting = Formatting.Indented,
				NullValueHandling = NullValueHandling.Ignore,
			};
		}

		public ConfigurationModel AppConfigInfo { get; private set; }

		/// <summary>
		/// The setter writes through to the worker factory rather than keeping a copy of its own.
		/// </summary>
		public ApplicationConfiguration AppConfig
		{
			get { return _workerFactory.AppConfig; }
			private set { _workerFactory.AppConfig = value; }
		}

		/// <summary>
		/// With no version given, the highest version on disk is chosen; with a version, that exact
		/// one is loaded.
		/// </summary>
		public ConfigurationModel SetAppConfig(ConfigurationModel configModel)
		{
			ApplicationConfiguration appConfig;
			// Versions are compared as System.Version, so for Foo_V1.2 and Foo_V1.10 it picks
			// 1.10, where string order would pick 1.2. A suffix that fails to parse sorts as 0.0,
			// and if no file matches, the bare config name is passed on.
			AppConfigResult setResult = configModel.Version == null ?
				AppConfigFactory.GetAppConfigByFileName(Directory.GetFiles(FilePaths.CONFIG_FILES_PATH, $"{configModel.ConfigName}_V*{FilePaths.CONFIG_FILES_EXTENSION}").OrderBy(x => System.Version.TryParse(Path.GetFileNameWithoutExtension(x).Split("_V").Last(), out var version) ? version : new System.Version()).LastOrDefault() ?? configModel.ConfigName, out appConfig) :
				AppConfigFactory.GetAppConfigByConfigNameAndVersion(configModel.ConfigName, configModel.Version, out appConfig);

			// On failure, the active config and AppConfigInfo stay as they were, and Success keeps
			// its incoming value.
			if (setResult.ResultCode == AppConfigResultCode.Success)
			{
				configModel.Success = true;
				configModel.ConfigName = appConfig.Name;
				configModel.Version = appConfig.Version;
				configModel.ImageName = appConfig.ImageName;
				configModel.SoftwarePartNumber = appConfig.SoftwarePartNumber;

				AppConfig = appConfig;
				AppConfigInfo = configModel;
			}

			// The message is set in every case, prefixed with the result code name.
			configModel.Message = $"{System.Enum.GetName(typeof(AppConfigResultCode), setResult.ResultCode)}: {setResult.Message}";

			return configModel;
		}

		public ConfigurationModel ConvertConfigFromLegacy(string fileName, Stream legacyFile)
		{
			ConfigurationModel result = new ConfigurationModel() { Success = false, ConfigName = fileName };

			//parse the legacy xml into a legacy app config object
			PriraRen.Parser.XmlConfigurationParser parser = new PriraRen.Parser.XmlConfigurationParser();

			// Only InvalidConfigurationException becomes a failed result; any other parse error
			// propagates to the caller.
			try
			{
				parser.Parse(legacyFile);
			}
			catch (PriraRen.Parser.InvalidConfigurationException ex)
			{
				result.Message = $"Failed to parse jcf file: {ex.Message}";
				return result;
			}

			//convert the legacy app config into the new AppConfig
			ApplicationConfiguration newAppConfig = new ApplicationConfiguration();

			if (PriraRen.Converter.AppConfigConverter.FromLegacy(parser.ParsedConfiguration, ref newAppConfig) == false)
			{
				result.Message = "Converting legacy file failed";
				return result;
			}

			//save it to disk
			using (StreamWriter file = File.CreateText(Path.Combine(FilePaths.CONFIG_FILES_PATH, $"{newAppConfig.Name}_V{newAppConfig.Version}.json")))
			{
				JsonSerializer serializer = JsonSerializer.Create(_jsonSerializerSettings);

				serializer.Serialize(file, newAppConfig);
			}

			// The file written above follows the Name_V{Version} pattern, so SetAppConfig can
			// later select it by name alone.
			result.ConfigName = newAppConfig.Name;
			result.Version = newAppConfig.Version;
			result.Success = true;

			return result;
		}

		public ConfigurationModel ImportConfig(string fileName, Stream configFile)
		{
			//save the file to disk, under its own name only, so it stays in the configuration folder
			string fullName = Path.Combine(FilePaths.CONFIG_FILES_PATH, Path.GetFileName(fileName));

			using (var fileStream = System.IO.File.Create(fullName))
			{
				// The stream is rewound because it may already have been read, so it must be
				// seekable. File.Create overwrites any file with the same name.
				configFile.Position = 0;
				configFile.CopyTo(fileStream);
			}

			ApplicationConfiguration appConfig = new ApplicationConfiguration();
			AppConfigResult loadResult = AppConfigFactory.GetAppConfigByFileName(fullName, out appConfig);

			// Success reflects only the load result code, while name and version come from
			// whatever the load returned.
			ConfigurationModel result = new ConfigurationModel()
			{
				ConfigName = appConfig.Name,
				Version = appConfig.Version,
				Success = loadResult.ResultCode == AppConfigResultCode.Success,
				Message = loadResult.Message
			};

			return result;
		}

		public List<ConfigurationModel> GetAvailableConfigs()
		{
			ApplicationConfiguration appConfig = new ApplicationConfiguration();
			List<ConfigurationModel> result = new List<ConfigurationModel>();

			// Every file in the folder yields one entry, and the load results are not checked.
			foreach (string fileName in Directory.GetFiles(FilePaths.CONFIG_FILES_PATH))
			{
				AppConfigFactory.GetAppConfigByFileName(fileName, out appConfig);
				result.Add(new ConfigurationModel() { ConfigName = appConfig.Name, ImageName = appConfig.ImageName, SoftwarePartNumber = appConfig.SoftwarePartNumber, Version = appConfig.Version });
			}

			return result;
		}

		private readonly IWorkerFactory _workerFactory;

		private readonly Common.Logging.ILog _logger;

		private JsonSerializerSettings _jsonSerializerSettings;
	}
}
