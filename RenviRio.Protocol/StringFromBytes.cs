using System.Text;

namespace RenviRio.Protocol
{
    internal static class StringFromBytes
    {
        /// <summary>
        /// Returns the text before the first zero byte in the range, or the whole range if it has
        /// no zero. start and len must lie within bytes.
        /// </summary>
        internal static string GetString(byte[] bytes, int start, int len)
        {
            // Check for the string being all 0xFF, which is undefined
            if (AreBytesUnset(bytes, start, len))
                return "⋯undefined⋯";

            // Find the index of the first 0 in the array indicating end of string
            var trueLen = len;
            for (int i = start; i < start + len; i++)
            {
                if (bytes[i] == 0)
                {
                    // Example: start 4 with a zero at index 7 decodes 3 bytes.
                    trueLen = i - start;
                    break;
                }
            }

            return (Encoding.UTF8.GetString(bytes, start, trueLen));
        }

        /// <summary>
        /// An empty range has no byte that differs from 0xFF, so it counts as unset.
        /// </summary>
        internal static bool AreBytesUnset(byte[] bytes, int start, int len)
        {
            // Check for the string being all 0xFF, which is undefined
            var allFFs = true;
            for (int i = start; i < start + len; i++)
            {
                if (bytes[i] != 0xFF)
                {
                    allFFs = false;
                    break;
                }
            } 
            
            return allFFs;
        }
    }
}
