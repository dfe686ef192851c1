/*
 * Builds a program-done request with only an addressed header, in a packet sized by MaximumLength,
 * ten.
 */
namespace RenviRio.Protocol
{
	public class ProgrammingDoneFormatter : PacketFormatter
	{
		public const int MaximumLength = 10;

		public override PacketType PacketType 
		{
			get { return PacketType.ProgramDone; }
		}

		public override void CreatePacket(byte address)
		{
			Packet = new Packet(PacketType, MaximumLength);
			Packet.InitializeHeader(address);
		}
	}
}
