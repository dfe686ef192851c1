/*
 * Pairs an exported parameter file, ready to download, with the per-parameter results of reading
 * those parameters.
 */
using RenviRio.Parameters;
using System.Collections.Generic;

namespace WindToolsWebService.Models
{
	public class ParameterExportModel
	{
		public FileOperationsModel DownloadFile { get; set; }
		public List<ParameterAsyncGetResult> Results { get; set; }
	}
}
