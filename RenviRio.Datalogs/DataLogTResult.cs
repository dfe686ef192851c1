/*
 * Adds a typed value list, always starting empty, to the datalog result.
 */
using System.Collections.Generic;

namespace RenviRio.Datalogs
{
    public class DataLogTResult<T> : DataLogResult
    {
        public DataLogTResult(int streamCount) : base(streamCount)
        {
            TResults = new List<T>();
        }

        public DataLogTResult(int streamCount, DataLogError dataLogError, List<DataLogError> streamResults) : base(streamCount)
        {
            ErrorCode = dataLogError;
            // Replaces the None-filled list built by the base constructor, so streamCount only
            // sized a discarded list.
            StreamResults = streamResults;
            TResults = new List<T>();
        }

        public List<T> TResults { get; set; }
    }
}
