namespace RenviRio.Protocol
{
    /// <summary>
    /// Order of use: CreatePacket, then add the payload, then CompletePacket just before sending.
    /// </summary>
    public interface IPacketFormatter
    {
        /// <summary>
        /// Packet being worked on by the formatter
        /// </summary>
        Packet Packet { get; }

        /// <summary>
        /// Create a simple packet just addressed
        /// </summary>
        void CreatePacket(byte address);

        /// <summary>
        /// Called just before sending a packet to allow checksum etc to be computed
        /// </summary>
        void CompletePacket();

    }

    /// <summary>
    /// Formatter for a parameter read request
    /// </summary>
    public interface IParameterReadFormatter : IPacketFormatter
    {

        /// <summary>
        /// Initialize a packet by readdressing, keeping the original packet memory
        /// </summary>
        void Initialize(byte address);

        /// <summary>
        /// Add a parameter to the request list
        /// </summary>
        void Add(ControllerParameter parameter);

        /// <summary>
        /// Adds a parameter to the request by its raw id alone.
        /// </summary>
        void Add(ushort parameterId);
    }
}
