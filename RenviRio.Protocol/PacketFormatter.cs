namespace RenviRio.Protocol
{
    /// <summary>
    ///     Represents a base packet formatter class for packet construction.
    /// </summary>
    public abstract class PacketFormatter : IPacketFormatter
    {
        /// <summary>
        ///     Gets the packet's type.
        /// </summary>
        public abstract PacketType PacketType { get; }

        /// <summary>
        ///     Gets the packet.
        /// </summary>
        public Packet Packet { get; protected set; }


        /// <summary>
        /// Implementations decide whether the CRC is applied here or left to CompletePacket.
        /// </summary>
        public abstract void CreatePacket(byte address);

        /// <summary>
        ///     Public overridable virtual to give formatters the ability to finish off the packet
        /// </summary>
        /// <remarks>
        ///     Gives the packet a chance to complete.  This is passed along to the packet formatter so it
        ///     can do things like calculate the payload length, the crc32 and any other things that are
        ///     needed to complete the packet.
        /// </remarks>
        public virtual void CompletePacket()
        {
            // Appends the CRC to the packet as it stands. Calling this twice on the same packet
            // would append a second CRC.
            PacketCrc.ApplyCrc(Packet);
        }

    }
}
