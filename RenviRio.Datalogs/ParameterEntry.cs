using ProtoBuf;

namespace RenviRio.Datalogs
{
    /// <summary>
    /// One logged parameter value; only the field of the parameter's own type is set. The field
    /// numbers follow the order the members are declared in.
    /// </summary>
    [ProtoContract]
    public class ParameterEntry
    {
        [ProtoMember(1)]
        public uint? paramID { get; set; }

        [ProtoMember(2)]
        public uint? u32_value { get; set; }

        [ProtoMember(3)]
        public int? s32_value { get; set; }

        [ProtoMember(4)]
        public ulong? u64_value { get; set; }

        [ProtoMember(5)]
        public long? s64_value { get; set; }

        [ProtoMember(6)]
        public float? float_value { get; set; }

        [ProtoMember(7)]
        public double? double_value { get; set; }

        [ProtoMember(8)]
        public bool? bool_value { get; set; }

        [ProtoMember(9)]
        public string string_value { get; set; }
    }
}
