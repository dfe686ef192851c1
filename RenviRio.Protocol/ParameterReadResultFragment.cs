/*
 * Holds one decoded entry of a parameter read result, with each header field left null until it is
 * assigned, and value bytes copied in by AddValue.
 */
using System;
using System.Linq;

namespace RenviRio.Protocol
{
    public class ParameterReadResultFragment
    {
        public ParameterReadResultFragment()
        {
            ParameterId = null;
            ResultCode = null;
            ValueLength = null;
            Value = null;
        }

        public ushort? ParameterId { get; set; }

        public byte? ResultCode { get; set; }

        public byte? ValueLength { get; set; }

        public byte[] Value { get; set; }

        public void AddValue(ArraySegment<byte> array)
        {
            // ValueLength must be set first: if it is null, the compare is always unequal and this
            // throws.
            if ((byte)array.Count != ValueLength)
            {
                throw new InvalidOperationException("buffer incorrectly sized. Expected the bytes to have matching length");
            }
            // Copies the bytes so Value no longer depends on the segment's backing array.
            Value = new byte[array.Count];
            Array.Copy(array.Array, array.Offset, Value, 0, array.Count);
        }
    }
}
