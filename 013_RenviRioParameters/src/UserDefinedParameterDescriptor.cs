using System.Collections.Generic;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Layout of a byte-array parameter: its total byte count and the members inside it.
    /// </summary>
    public class UserDefinedParameterDescriptor
    {
        public uint NumberOfBytes { get; set; }
        public List<UserDefinedMemberDescriptor> MemberDescriptions { get; set; }
    }
}
