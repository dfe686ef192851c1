/*
 * Carries a file's name, size and timestamp as a protobuf-net contract, serialized under field
 * numbers 1, 2 and 3.
 */
using System;
using ProtoBuf;

namespace RenviRio.FileOperations
{
    /// <summary>
    /// Needed because Size is a uint, which is not CLS-compliant.
    /// </summary>
    [System.CLSCompliant(false)]
    [ProtoContract]
    public class ControllerFileInformation
    {
        [ProtoMember(1)]
        public string Name
        {
            get; set;
        }
        [ProtoMember(2)]
        public uint Size
        {
            get; set;
        }
        [ProtoMember(3)]
        public System.DateTime Timestamp
        {
            get; set;
        }
    }
}
