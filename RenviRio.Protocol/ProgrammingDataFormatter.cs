/*
 * Builds a program-data request by appending raw bytes after the addressed header and updating the
 * length; CreatePacket must run before AddData.
 */
using System.Linq;

namespace RenviRio.Protocol
{
	public class ProgrammingDataFormatter : PacketFormatter
	{
		public override PacketType PacketType 
		{
			get{ return PacketType.ProgramDataRequest; }
		}

		public override void CreatePacket(byte address)
		{
			Packet = new Packet(PacketType);
			Packet.InitializeHeader(address);
		}

		public void AddData(byte[] data)
		{
			Packet.Append(data);
		    Packet.UpdateLength();
		}
	}
}
