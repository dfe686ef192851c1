using System;
using RenviRio.Protocol;

namespace RenviRio.Communication {
	/// <summary>
	/// A container class for the arguments passed in the PacketReceived event
	/// </summary>
	public class PacketReceivedEventArgs : EventArgs {
		/// <summary>
		/// The packet being passed as an event argument
		/// </summary>
		public readonly ReceivedPacket ReceivedPacket;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="p">The packet that was received</param>
		public PacketReceivedEventArgs(ReceivedPacket p) {
			// The packet is stored by reference, so all handlers share one instance.
			ReceivedPacket = p;
		}
	}
}
