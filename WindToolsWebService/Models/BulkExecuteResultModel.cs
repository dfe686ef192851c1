/*
 * Extends the parse-and-validate result with a list of download keys. A bulk execution response
 * can then carry everything the validation step produced, plus keys for files to fetch afterwards.
 */
using RenviRio.BulkOperations.DataModels;
using System.Collections.Generic;
using WindToolsWebService.Controllers;

namespace WindToolsWebService.Models
{
    public class BulkExecuteResultModel : ParseAndValidateResult
    {
        public BulkExecuteResultModel()
        {
        }

        /// <summary>
        /// Copies the validation outcome, descriptions, generated data and stage information from
        /// the given result, then starts DownloadKeys as an empty list. The parameterless
        /// constructor leaves DownloadKeys null.
        /// </summary>
        public BulkExecuteResultModel(ParseAndValidateResult result)
        {
            ValidationSuccess = result.ValidationSuccess;
            ValidationResponse = result.ValidationResponse;
            Description = result.Description;
            DescriptionHeader = result.DescriptionHeader;
            GeneratedDatas = result.GeneratedDatas;
            Stages = result.Stages;
            StageUpdates = result.StageUpdates;
            DownloadKeys = new List<string>();
        }

        public List<string> DownloadKeys { get; set; }
    }
}
