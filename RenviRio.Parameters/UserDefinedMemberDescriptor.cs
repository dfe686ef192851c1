/*
 * Pairs a member's descriptor with its byte index inside a byte-array parameter layout.
 */
using ProtoBuf;

namespace RenviRio.Parameters
{
    [ProtoContract]
    public class UserDefinedMemberDescriptor
    {
        [ProtoMember(1)]
        public uint ByteIndex { get; set; }
        [ProtoMember(2)]
        public ParameterDescriptor Description { get; set; }
    }
}
