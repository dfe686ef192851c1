using System;

namespace RenviRio.Protocol
{
    /// <summary>
    /// Holds one decoded extended read fragment, with every field null until it is set. AddValue
    /// copies the segment into a new Value array only if its count equals ValueLength. It throws
    /// otherwise, including when ValueLength is still null, so ValueLength must be set first.
    /// </summary>
    public class ParameterExtendedReadResponseFragment
    {
        public ParameterExtendedReadResponseFragment()
        {
            ParameterId = null;
            ResultCode = null;
            ValueLength = null;
            Value = null;
        }

        public UInt16? ParameterId { get; set; }
        public Byte? ResultCode { get; set; }
        public UInt16? ValueLength { get; set; }
        public Byte[] Value { get; set; }

        public void AddValue(ArraySegment<Byte> array)
        {
            UInt16 newValueLength = (UInt16)array.Count;
            if (newValueLength != ValueLength)
                throw new InvalidOperationException("buffer incorrectly sized. Expected the bytes to have matching length");

            Value = new Byte[array.Count];
            Array.Copy(array.Array, array.Offset, Value, 0, array.Count);
        }
    }
}
