/*
 * Base for requests sent as FileOperation packets. The packet type is sealed, each subclass names
 * its operation, and CreatePacket starts a fresh packet with the address header, which subclasses
 * then extend.
 */
using System;
using RenviRio.Protocol;

namespace RenviRio.FileOperations.Formatters
{
    [CLSCompliant(false)]
    public abstract class FileOperationPacketFormatter : PacketFormatter
    {
        #region Properties

        public sealed override PacketType PacketType
        {
            get { return PacketType.FileOperation; }
        }

        public abstract FileOperation OperationType { get; }
        #endregion

        #region Implementation

        public override void CreatePacket(byte address)
        {
            // Each call replaces Packet, so CreatePacket must run before anything is appended.
            Packet = new Packet(PacketType);
            Packet.InitializeHeader(address);
        }

        #endregion
    }
}
