namespace RenviRio.Protocol
{
    /// <summary>
    /// Builds packets as ParameterReadFormatter does, but with the ParameterExtendedReadRequest
    /// type.
    /// </summary>
    public class ParameterExtendedReadFormatter : ParameterReadFormatter
    {
        public override PacketType PacketType => PacketType.ParameterExtendedReadRequest;
    }
}
