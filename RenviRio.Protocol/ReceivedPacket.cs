using System;
using System.Linq;

namespace RenviRio.Protocol
{
    /// <summary>
    /// Re-usable packet for receiving packets from the controller
    /// </summary>
    public class ReceivedPacket
    {
        /// <summary>
        /// Null until ReceiveComplete is called. ResetPacket clears it again.
        /// </summary>
        private DateTime? receivedTimeStamp;

        /// <summary>
        /// Prepare a packet, ensuring the packet buffer is prepared
        /// </summary>
        public ReceivedPacket()
        {
            Packet = new Packet(0);
        }

        /// <summary>
        /// Load an existing packet object
        /// </summary>
        public ReceivedPacket(Packet packet)
        {
            Packet = packet;
        }

        /// <summary>
        /// Returns the packet to be populated. To indicate completion, call ReceiveComplete
        /// </summary>
        public Packet Packet
        {
            get; protected set;
        }

        /// <summary>
        /// Timestamp if the packet has been completely received, null otherwise
        /// </summary>
        public DateTime? Received
        {
            get
            {
                return receivedTimeStamp;
            }
        }

        /// <summary>
        /// Indicate that the packet is completely populated, and ready for use
        /// </summary>
        public void ReceiveComplete()
        {
            // Uses local time. Calling this again overwrites the earlier stamp.
            receivedTimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Reset the packet content ready for another population
        /// </summary>
        public void ResetPacket()
        {
            receivedTimeStamp = null;
            // The packet keeps its previous type so the same instance can be filled again.
            // Received is cleared first, so a cleared packet is never reported as complete.
            Packet.Reset(Packet.Type);
        }

    }
}
