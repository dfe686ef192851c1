/*
 * Reports whether a data record holds only 0xFF bytes, which the sizing pass treats as having no
 * program content; non-data records report false, and a zero-length data record reports true.
 */
using LibGIS.Net;

namespace RenviRio.Reprogramming.HexClasses
{
    public static class HexRecordExtensions
    {
        private const int RecordTypeData = 0;

        public static bool IsEmptyDataRecord(this IntelHexStructure record)
        {
            bool isEmpty = true;
            if (record.type != RecordTypeData)
            {
                return false;
            }

            for (int i = 0; i < record.dataLen; i++)
            {
                if (record.data[i] != 0xFF)
                {
                    isEmpty = false;
                    break;
                }
            }

            return isEmpty;
        }
    }
}
