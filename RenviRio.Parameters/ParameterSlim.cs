using ProtoBuf;
using RenviRio.Protocol;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Minimum data to store to serialize a parameter to byte stream. Basic is stored without description for space.
    /// </summary>
    [ProtoContract]
    public class ParameterSlim
    {
        /// <summary>
        /// These tags are the wire format. Renumbering them breaks data that is already stored.
        /// </summary>
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        [ProtoMember(2)]
        public byte[] RawBytes { get; set; }
    }
    
}
