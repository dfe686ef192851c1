/*
 * Adds the parsed directory entries to a file service result.
 */
using System.Collections.Generic;

namespace RenviRio.FileOperations.Common
{
    public class ListDirectoryResult : FileServiceResult
    {
        public IList<ControllerFileInformation> Listing { get; set; }
    }
}
