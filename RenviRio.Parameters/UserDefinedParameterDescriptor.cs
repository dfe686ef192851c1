/*
 * Gives a byte-array parameter's layout, its total byte count and member list, used as
 * ParameterDescriptor.ByteArrayDescriptor.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace RenviRio.Parameters
{
    [ProtoContract]
    public class UserDefinedParameterDescriptor
    {
        [ProtoMember(1)]
        public uint NumberOfBytes { get; set; }
        [ProtoMember(2)]
        public List<UserDefinedMemberDescriptor> MemberDescriptions { get; set; }
    }
}
