using System.Collections.Generic;
using RenviRio.Datalogs;

namespace WindToolsWebService.Models
{
    /// <summary>
    /// Data returned on a DatalogCsv web request
    /// </summary>
    public class DatalogCsvModel
    {
        /// <summary>
        /// Files produced by the datalog CSV request, together with the overall and per-stream
        /// error results.
        /// </summary>
        public List<FileOperationsModel> FileModel { get; set; }

        public DataLogError ErrorCode { get; set; }

        public List<DataLogError> StreamResults { get; set; }
    }
}
