/*
 * Builds a sector-erase request whose payload is a list of sector numbers, one byte per sector.
 */
using System;
using System.Linq;

namespace RenviRio.Protocol
{
	public class SectorEraseFormatter : PacketFormatter
	{
		public const int MaxSectors = 6;
		public const int MaximumLength = 16;

		public override PacketType PacketType 
		{
			get{ return PacketType.SectorEraseRequest; }
		}

		public override void CreatePacket(byte address)
		{
			Packet = new Packet(PacketType, MaximumLength);
			Packet.InitializeHeader(address);
		}

		public void AddData(byte[] sectors)
		{
			// At most six sectors are accepted; seven or more throw before anything is appended,
			// leaving the packet unchanged.
			if (sectors.Length > MaxSectors)
				throw new ArgumentException("Too many sectors specified");

			Packet.Append(sectors);
            Packet.UpdateLength();
		}
	}
}
