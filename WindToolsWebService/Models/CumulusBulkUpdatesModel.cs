/*
 * Reports whether bulk update files are available, with a message, the file names and release
 * notes as Markdown text; the constructor starts the file list empty rather than null.
 */
using System.Collections.Generic;

namespace WindToolsWebService.Models
{
    public class CumulusBulkUpdatesModel
    {
        public CumulusBulkUpdatesModel()
        {
            BulkupdateFiles = new List<string>();
        }

        public bool IsCumulusBulkUpdatesAvailable { get; set; }
        public string Message { get; set; }
        public List<string> BulkupdateFiles { get; set; }

        public string ReleaseNotesMarkdown { get; set; }
    }
}
