using System.Collections.Generic;
using ProtoBuf;

namespace RenviRio.Datalogs
{
    /// <summary>
    /// One record of a controller data log. date is bit-packed (year from bit 9, zero-based month
    /// in bits 5-8, day in bits 0-4) and time is milliseconds since midnight; both are absent on
    /// most records and worked out from millisecond_offset, the controller uptime. The field
    /// numbers follow the order the members are declared in.
    /// </summary>
    [ProtoContract]
    public class DataLogEntry
    {
        [ProtoMember(1)]
        public uint? date { get; set; }

        [ProtoMember(2)]
        public uint? time { get; set; }

        [ProtoMember(3)]
        public uint millisecond_offset { get; set; }

        [ProtoMember(4)]
        public List<ParameterEntry> parameters { get; set; } = new List<ParameterEntry>();
    }
}
