/*
 * Carries an overall error, the parsed text and one error slot per stream.
 */
using System.Collections.Generic;

namespace RenviRio.Datalogs
{
    public class DataLogResult
    {
        public DataLogResult(int streamCount)
        {
            StreamResults = new List<DataLogError>(streamCount);
            // Prefills None so that each index below streamCount can be read or set.
            for (int i = 0; i < streamCount; i++)
            {
                StreamResults.Add(DataLogError.None);
            }
        }

        public DataLogError ErrorCode { get; set; }
        public string ParsedResult { get; set; }
        public List<DataLogError> StreamResults { get; set; }
    }
}
