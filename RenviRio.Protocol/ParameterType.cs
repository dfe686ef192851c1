using System;

namespace RenviRio.Protocol
{
    /// <summary>
    /// Each fixed point type is its integer counterpart plus 8, keeping the same width and sign
    /// order, so Signed16Bit (5) maps to SignedFixed16Bit (13).
    /// </summary>
    public enum ParameterType
    {
        // Primitive types
        Unsigned8Bit = 0,
        Unsigned16Bit = 1,
        Unsigned32Bit = 2,
        Unsigned64Bit = 3,
        Signed8Bit = 4,
        Signed16Bit = 5,
        Signed32Bit = 6,
        Signed64Bit = 7,

        // Fixed point types
        UnsignedFixed8Bit = 8,
        UnsignedFixed16Bit = 9,
        UnsignedFixed32Bit = 10,
        UnsignedFixed64Bit = 11,
        SignedFixed8Bit = 12,
        SignedFixed16Bit = 13,
        SignedFixed32Bit = 14,
        SignedFixed64Bit = 15,

        // Strings
        String = 16,

        // Boolean (0 or 1)
        Boolean = 17,

        // Enumeration
        Enumeration = 18,

        // Integer of any width, as the legacy configuration parser names it before the width is known
        Numeric = 19,

        // Group of element descriptors
        Struct = 20,
    }
}
