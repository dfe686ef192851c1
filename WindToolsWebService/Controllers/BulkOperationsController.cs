/*
 * Runs bulk update packages (zip files) through the bulk operations manager and turns the results
 * into models the web layer returns. A package comes either as an uploaded stream or from a local
 * folder that is synced with an S3 bucket, using settings from the active app config of the
 * configuration controller. During a run, the manager raises progress events that are folded into
 * LatestStageUpdates, which is seeded from the validation result before the run starts. After a
 * run, generated files are written to per-run temp folders for later download, and a generated
 * config file is imported and made active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Common.Logging;
using Common.Tools;
using Pelsalix.Cloud.Files.LocalSync;
using Pelsalix.Cloud.Files.Models;
using RenviRio.BulkOperations;
using RenviRio.BulkOperations.DataModels;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
	public class BulkOperationsController : IBulkOperationsController
	{
		public BulkOperationsController(IBulkOperationsManager bulkOperationsManager, IConfigurationController configurationController, ILogProvider logProvider)
		{
			_logger = logProvider.GetLogger<BulkOperationsController>();

			_bulkOperationsManager = bulkOperationsManager;
			_configurationController = configurationController;
			_cancellationTokenSource = new CancellationTokenSource();

			// Because the subscription is made here, progress from every run is routed into
			// LatestStageUpdates for the life of this controller.
			_bulkOperationsManager.BulkUpdateProgressEvent += _bulkOperationsManager_BulkUpdateProgressEvent;
		}

		/// <summary>
		/// Polling callers read this while the progress handler updates it, so reads and writes go
		/// through _lock. The whole object is replaced at the start of each validated run.
		/// </summary>
		public StageUpdates LatestStageUpdates
		{
			get
			{
				lock (_lock)
					return _latestStageUpdates;
			}
			private set
			{
				lock (_lock)
					_latestStageUpdates = value;
			}
		}

		/// <summary>
		/// The lock is static, so one lock is shared by every instance of this controller.
		/// </summary>
		private static readonly object _lock = new object();

		private IBulkOperationsManager _bulkOperationsManager;
		private IConfigurationController _configurationController;

		private ILog _logger;

		/// <summary>
		/// PrepareNewBulkOperation replaces this before each upload run, and CancelBulkOperation
		/// cancels whichever source is current.
		/// </summary>
		internal CancellationTokenSource _cancellationTokenSource;
		private StageUpdates _latestStageUpdates;

		public void CancelBulkOperation()
		{
			_cancellationTokenSource.Cancel();
		}

		public void SkipNextBulkOperationStep()
		{
			_bulkOperationsManager.SkipNextStep();
		}

		/// <summary>
		/// Example: guid "abc" gives &lt;temp&gt;/abc/ControllerFiles.zip. ProcessGeneratedData
		/// writes the file there, and the client later passes back the same guid to fetch it.
		/// </summary>
		public string GetTempFileName(string guid, string fileName = "ControllerFiles.zip")
		{
			return Path.Combine(Path.GetTempPath(), guid, fileName);
		}

		/// <summary>
		/// Each run gets a fresh source, so a Cancel issued against an earlier run does not cancel
		/// the new run before it starts.
		/// </summary>
		private void PrepareNewBulkOperation()
		{
			_cancellationTokenSource.Dispose();
			_cancellationTokenSource = new CancellationTokenSource();
		}

		public ParseAndValidateResult ParseAndValidateBulkFile(Stream zipStream)
		{
			return _bulkOperationsManager.ParseAndValidateBulkFile(zipStream);
		}

		/// <summary>
		/// fileName is resolved inside the local Cumulus folder. A failed result with a message is
		/// returned, rather than an exception, when the feature is not configured or the name is
		/// blank, does not end in ".zip", or points to a missing file.
		/// </summary>
		public ParseAndValidateResult ParseAndValidateCumulusBulkFile(string fileName)
		{
			ParseAndValidateResult result = new ParseAndValidateResult() { ValidationSuccess = false };

			if (IsCumulusBulkUpdatesAvailable())
			{
				string path = Path.Combine(GetCumulusBulkUpdateLocalDirectory(), fileName ?? string.Empty);

				if ((string.IsNullOrWhiteSpace(fileName)) || (Path.GetExtension(fileName) != ".zip") || (File.Exists(path) == false))
				{
					result.ValidationResponse = $"File {fileName} is not valid or doesn't exist";
				}
				else
				{
					// The try covers both opening and parsing, so file-system errors raised while
					// parsing also come back as "Error opening" messages.
					try
					{
						using (FileStream zipstream = File.Open(path, FileMode.Open))
							return _bulkOperationsManager.ParseAndValidateBulkFile(zipstream);
					}
					catch (Exception ex)
					{
						_logger.Error($"Error opening {path}", ex);
						// IOException already covers the file, directory and path-too-long cases,
						// and ArgumentException covers the null and out-of-range ones. Any
						// exception outside this list is rethrown to the caller.
						if ((ex is ArgumentException) || (ex is ArgumentNullException) || (ex is PathTooLongException) || (ex is DirectoryNotFoundException) || (ex is IOException) || (ex is UnauthorizedAccessException) || (ex is ArgumentOutOfRangeException) || (ex is FileNotFoundException) || (ex is NotSupportedException))
						{
							result.ValidationResponse = $"Error opening {fileName}: {ex.Message}";
						}
						else
						{
							throw;
						}
					}
				}
			}
			else
			{
				result.ValidationResponse = $"Cumulus Bulk Updates is not available for this configuration";
			}

			return result;
		}

		/// <summary>
		/// Validation reads the same stream before execution. LatestStageUpdates is set only when
		/// validation passes, so progress events apply to this run's stages. A failed validation
		/// result still goes through ProcessGeneratedData.
		/// </summary>
		public async Task<BulkExecuteResultModel> ExecuteBulkUpdate(Stream zipStream)
		{
			PrepareNewBulkOperation();

			ParseAndValidateResult result = _bulkOperationsManager.ParseAndValidateBulkFile(zipStream);

			if (result.ValidationSuccess)
			{
				LatestStageUpdates = result.StageUpdates;

				result = await _bulkOperationsManager.ExecuteBulkUpdate(zipStream, _cancellationTokenSource.Token);
			}

			return ProcessGeneratedData(result);
		}

		internal BulkExecuteResultModel ProcessGeneratedData(ParseAndValidateResult result)
		{
			BulkExecuteResultModel resultModel = new BulkExecuteResultModel(result);

			// A result without generated data is returned with no download keys.
			if (result.GeneratedDatas == null) return resultModel;

			//normal files download system
			List<GeneratedData> datas = result.GeneratedDatas.Where(x => x.IsConfigFile == false).ToList();

			// Each non-config item gets its own guid folder, so files from the same run never
			// overwrite each other. DataStream must be a MemoryStream, or the cast below throws.
			if (datas.Count() > 0)
			{
				foreach (var generatedData in datas)
				{
					string guid = Guid.NewGuid().ToString();

					//save file to temp drive location
					Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), guid));

					using (FileStream fs = new FileStream(GetTempFileName(guid), FileMode.Create))
					{
						((MemoryStream)generatedData.DataStream).WriteTo(fs);
					}

					//add the guid to the model returned to the client so the files can be downloaded later
					resultModel.DownloadKeys.Add(guid);
				}

			}

			//now the config file system
			GeneratedData configFile = result.GeneratedDatas.FirstOrDefault(x => x.IsConfigFile);

			// Only the first config file is applied. It is imported into the config folder and
			// then made active, and the outcome is recorded as a completed step appended to the
			// stage at its StageIndex.
			if (configFile != null)
			{
				//import the config into the webservice
				ConfigurationModel importResult = _configurationController.ImportConfig(configFile.DataName, configFile.DataStream);

				//now set it as the active config
				ConfigurationModel setResult = _configurationController.SetAppConfig(importResult);

				resultModel.StageUpdates.Stages[configFile.StageIndex].Steps.Add(new StepProgress()
				{
					StepName = "Applying Config " + importResult.ConfigName,
					Progress = 1,
					UserMessage = setResult.Message,
					StepResult = setResult.Success ? "Success" : "Failed",
					StepComplete = true,
				});
			}

			return resultModel;
		}

		/// <summary>
		/// The manager calls this during execution. It changes the current StageUpdates object in
		/// place rather than replacing it.
		/// </summary>
		private void _bulkOperationsManager_BulkUpdateProgressEvent(object sender, StepUpdateEvent e)
		{
			LatestStageUpdates.Update(e);
		}

		/// <summary>
		/// The local folder is synced with the bucket first and then listed from disk, so the file
		/// list reflects the sync even when the message reports a sync error.
		/// </summary>
		public async Task<CumulusBulkUpdatesModel> GetCumulusBulkUpdates()
		{
			CumulusBulkUpdatesModel result = new CumulusBulkUpdatesModel();

			result.IsCumulusBulkUpdatesAvailable = IsCumulusBulkUpdatesAvailable();

			if (result.IsCumulusBulkUpdatesAvailable)
			{
				S3ListResponse syncResponse = await PullSync.SyncLocalDirectoryWithCloud(_configurationController.AppConfig.CumulusUpdateSettings.Bucket, GetCumulusBulkUpdateLocalDirectory(), _configurationController.AppConfig.CumulusUpdateSettings.IdentityPoolId, RegionEndpoint.GetBySystemName(_configurationController.AppConfig.CumulusUpdateSettings.RegionEndpoint), _logger);

				if (string.IsNullOrWhiteSpace(syncResponse.Error) && (syncResponse.S3Objects.Count > 0))
				{
					StringBuilder sb = new StringBuilder();

					// Example: keys a.zip and b.zip build "The following files were updated:
					// a.zip, b.zip," and the Remove below drops the trailing comma.
					sb.Append($"The following files were updated:");
					foreach (Amazon.S3.Model.S3Object s3Object in syncResponse.S3Objects)
					{
						sb.Append($" {s3Object.Key},");
					}
					sb.Remove(sb.Length - 1, 1);

					result.Message = sb.ToString();
				}
				else
				{
					// When there is no error and no object was synced, the message becomes the
					// empty error text.
					result.Message = syncResponse.Error;
				}

				string errorMessage = null;
				List<string> files = PullSync.GetLocalFiles(GetCumulusBulkUpdateLocalDirectory(), ref errorMessage);
				if (string.IsNullOrEmpty(errorMessage) == false)
				{
					// Listing errors are appended on a new line after any sync message.
					if (string.IsNullOrWhiteSpace(result.Message) == false) result.Message += Environment.NewLine;
					result.Message += errorMessage;
				}

				// Only ".zip" entries are offered, and the match is case-sensitive.
				result.BulkupdateFiles = files.Where(x => x.EndsWith(".zip")).ToList();
			}

			return result;
		}

		/// <summary>
		/// The same checks as ParseAndValidateCumulusBulkFile run first, followed by the full
		/// upload path. Because the await sits inside the using, the file stays open until
		/// execution and post-processing finish.
		/// </summary>
		public async Task<BulkExecuteResultModel> ExecuteBulkUpdateFromCumulus(string fileName)
		{
			BulkExecuteResultModel result = new BulkExecuteResultModel() { ValidationSuccess = false };

			if (IsCumulusBulkUpdatesAvailable())
			{
				string path = Path.Combine(GetCumulusBulkUpdateLocalDirectory(), fileName ?? string.Empty);

				if ((string.IsNullOrWhiteSpace(fileName)) || (Path.GetExtension(fileName) != ".zip") || (File.Exists(path) == false))
				{
					result.ValidationResponse = $"File {fileName} is not valid or doesn't exist";
				}
				else
				{
					try
					{
						using (FileStream zipstream = File.Open(path, FileMode.Open))
							return await ExecuteBulkUpdate(zipstream);
					}
					catch (Exception ex)
					{
						_logger.Error($"Error opening {path}", ex);
						if ((ex is ArgumentException) || (ex is ArgumentNullException) || (ex is PathTooLongException) || (ex is DirectoryNotFoundException) || (ex is IOException) || (ex is UnauthorizedAccessException) || (ex is ArgumentOutOfRangeException) || (ex is FileNotFoundException) || (ex is NotSupportedException))
						{
							result.ValidationResponse = $"Error opening {fileName}: {ex.Message}";
						}
						else
						{
							throw;
						}
					}
				}
			}
			else
			{
				result.ValidationResponse = $"Cumulus Bulk Updates is not available for this configuration";
			}

			return result;
		}

		/// <summary>
		/// The path is relative to the working directory: cumulus-files/&lt;pool
		/// id&gt;/&lt;bucket&gt;. Each setting passes through MakeSafeFilename, so characters
		/// invalid in file names, such as path separators, become '-'.
		/// </summary>
		public string GetCumulusBulkUpdateLocalDirectory()
		{
			return Path.Combine("cumulus-files", MakeSafeFilename(_configurationController.AppConfig.CumulusUpdateSettings.IdentityPoolId), MakeSafeFilename(_configurationController.AppConfig.CumulusUpdateSettings.Bucket));
		}

		/// <summary>
		/// Example: on Windows, where ':' is invalid, "a:b" becomes "a-b". The set of invalid
		/// characters depends on the platform.
		/// </summary>
		public static string MakeSafeFilename(string filename)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				filename = filename.Replace(c, '-');
			}
			return filename;
		}

		/// <summary>
		/// Bucket, pool id and region must all be non-blank. If any is missing, the Cumulus
		/// features are off and the callers return a message instead of proceeding.
		/// </summary>
		private bool IsCumulusBulkUpdatesAvailable()
		{
			return ((_configurationController.AppConfig != null) && (_configurationController.AppConfig.CumulusUpdateSettings != null) && (string.IsNullOrWhiteSpace(_configurationController.AppConfig.CumulusUpdateSettings.Bucket) == false) && (string.IsNullOrWhiteSpace(_configurationController.AppConfig.CumulusUpdateSettings.IdentityPoolId) == false) && (string.IsNullOrWhiteSpace(_configurationController.AppConfig.CumulusUpdateSettings.RegionEndpoint) == false));
		}
	}
}
