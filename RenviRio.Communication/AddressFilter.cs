using RenviRio.Protocol;

namespace RenviRio.Communication {
	/// <summary>
	/// This is a filter for received packets for slave connections.
	/// Packets received that have a source address matching the <see cref="Address"/> will be passed through.
	/// Subscribing from the PacketReceived event of a <see cref="SlaveDeviceConnection"/> or <see cref="MasterDeviceConnection"/>
	/// </summary>
	public class AddressFilter : IPacketFilter {
		/// <summary>
		/// The address being used to filter packets.
		/// </summary>
		public byte Address { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="address"></param>
		public AddressFilter(byte address) {
			// The address is fixed for the filter's lifetime, because the setter is private and
			// only this constructor assigns it.
			Address = address;
		}

		/// <summary>
		/// Returns true if the <see cref="Packet.SourceAddress"/> property matches the Address passed into the constructor
		/// </summary>
		/// <param name="packet">The packet to check against filter criteria</param>
		/// <returns>A boolean value indicating a result of the packet's filter attempt.</returns>
		public bool Apply(Packet packet) {
			// Only the source address is compared, so packets of any type from that address pass.
			// The destination is never looked at.
			return packet.SourceAddress == Address;
		}
	}
}
