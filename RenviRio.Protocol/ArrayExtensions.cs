/*
 * Copies a run of elements into a new array, cut short at the source's end.
 */
namespace RenviRio.Protocol
{
    public static class ArrayExtensions
    {
        public static T[] Slice<T>(this T[] source, int start, int length ) 
        {
            // Example: Length 10, start 7, length 5 gives 12 > 9, so length becomes 3.
            if (start + length > source.Length-1)
           {
                length = source.Length - start;
            }

            T[] retVal = new T[length];
            for (int i = 0; i < length; ++i)
            {
                retVal[i] = source[i + start];
            }
            return retVal;
        }
    }
}
