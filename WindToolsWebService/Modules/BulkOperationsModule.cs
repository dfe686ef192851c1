/*
 * Exposes HTTP routes for bulk device operations: validating and executing either an uploaded zip
 * or a bulk file named in the query string, reading stage updates, and cancelling or skipping
 * steps. The upload routes answer with a 400 error model when the first uploaded file is missing
 * or lacks a .zip extension. Both execute routes run through ExecuteBulkOperation, which takes the
 * device lock before running the update and releases it afterwards. The remaining routes pass
 * straight through to the bulk controller and return its results serialized as JSON.
 */
using Nancy;
using Newtonsoft.Json;
using Nancy.Responses;
using System.Linq;
using WindToolsWebService.Controllers;
using WindToolsWebService.Models;
using System.Threading.Tasks;
using Common.Tools;
using Common.Logging;
using System.Threading;
using System.IO;

namespace WindToolsWebService.Modules
{
  public class BulkOperationsModule : NancyModule
	{
    private IBulkOperationsController _bulkOperationsController;
    private IDeviceOperationsController _deviceOperationsController;
    private ILog _logger;

    public BulkOperationsModule(IBulkOperationsController bulkOperationsController, IDeviceOperationsController deviceOperationsController, ILogProvider logProvider)
    {
      _bulkOperationsController = bulkOperationsController;
      _deviceOperationsController = deviceOperationsController;
      _logger = logProvider.GetLogger<BulkOperationsModule>();

      Get("api-v1/bulk/cumulus-get-updates", async (parameters, ct) => JsonConvert.SerializeObject(await _bulkOperationsController.GetCumulusBulkUpdates()));

      Post("api-v1/bulk/validate", parameters => {
        var bulkFile = Context.Request.Files.FirstOrDefault();

        // Only the first uploaded file is checked, and the extension comparison is case-sensitive,
        // so a file named "DATA.ZIP" gets ".ZIP" back and is rejected.
        if(bulkFile == null || Path.GetExtension(bulkFile?.Name) != ".zip")
        {
          return Negotiate.WithModel(new ErrorModel{
            Url = Context.Request.Url,
            StatusCode = HttpStatusCode.BadRequest,
            ErrorMessage = "You must include a zip file in the request",
          }).WithStatusCode(HttpStatusCode.BadRequest);
        }

        return JsonConvert.SerializeObject(_bulkOperationsController.ParseAndValidateBulkFile(bulkFile.Value));
      });

      // The bulkfile query value goes to the controller unchecked, unlike the upload routes, which
      // require a zip file first.
      Get("api-v1/bulk/cumulus-validate", parameters => JsonConvert.SerializeObject(_bulkOperationsController.ParseAndValidateCumulusBulkFile(Request.Query.bulkfile)));

      Post("api-v1/bulk/execute", async parameters => {
        var bulkFile = Context.Request.Files.FirstOrDefault();

        if(bulkFile == null || Path.GetExtension(bulkFile?.Name) != ".zip")
        {
          return Negotiate.WithModel(new ErrorModel{
            Url = Context.Request.Url,
            StatusCode = HttpStatusCode.BadRequest,
            ErrorMessage = "You must include a zip file in the request",
          }).WithStatusCode(HttpStatusCode.BadRequest);
        }

        return JsonConvert.SerializeObject(await ExecuteBulkOperation(async () => {
          return await _bulkOperationsController.ExecuteBulkUpdate(bulkFile.Value);
        }));
      });

      Get("api-v1/bulk/cumulus-execute", async (parameters, ct) => JsonConvert.SerializeObject(await ExecuteBulkOperation(async () => {
        return await _bulkOperationsController.ExecuteBulkUpdateFromCumulus(Request.Query.bulkfile);
      })));
      
      // This route takes no device lock, so it can be called while an execute request holds the
      // devices.
      Get("api-v1/bulk/updates", parameters => JsonConvert.SerializeObject(_bulkOperationsController.LatestStageUpdates));

      // Cancel and skip also take no lock and answer 200 as soon as the controller call returns.
      Post("api-v1/bulk/cancel", parameters => {
        _bulkOperationsController.CancelBulkOperation();
        return HttpStatusCode.OK;
      });

      Post("api-v1/bulk/skip", parameters => {
        _bulkOperationsController.SkipNextBulkOperationStep();
        return HttpStatusCode.OK;
      });
		}

    /// <summary>
    /// When LockBulkOperation returns false, func is never invoked and the preset failure model is
    /// returned, so busy devices produce a normal JSON body with ValidationSuccess false rather
    /// than an error status.
    /// </summary>
    private async Task<object> ExecuteBulkOperation(System.Func<Task<BulkExecuteResultModel>> func)
    {
      var result = new BulkExecuteResultModel {
        ValidationSuccess = false,
        ValidationResponse = "Could not complete bulk operation, devices are currently in use."
      };

      _logger.Info("Attempting to lock devices");
      // Lock resources and begin operation
      if (await _deviceOperationsController.LockBulkOperation())
      {
        try
        {
          _logger.Info("Locked device, starting bulk operation.");
          result = await func();
        } finally
        {
          // Execution complete, clean up
          _logger.Info("Releasing devices");
          // Because this sits in finally, the lock is freed even when func throws; it is reached
          // only after a successful lock, so a failed attempt never releases a lock held
          // elsewhere.
          _deviceOperationsController.ReleaseBulkOperation();
        }
      }

      return result;
    }
	}
}
