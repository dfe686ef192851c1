// Stand-in for the j1939PubSubClient library (the client of a J1939 publish/subscribe bus; no registry serves it): one J1939 message.
using System;

namespace j1939PubSubClient.Common
{
    /// <summary>
    /// One J1939 message: parameter group number, source and destination addresses, priority and data.
    /// </summary>
    public class J1939Message
    {
        public J1939Message(uint pgn, byte sa, byte da, byte priority, byte[] data)
        {
            PGN = pgn;
            SA = sa;
            DA = da;
            Priority = priority;
            Data = data ?? new byte[0];
        }

        public uint PGN { get; }

        public byte SA { get; }

        public byte DA { get; }

        public byte Priority { get; }

        public byte[] Data { get; }

        public int DataLength => Data.Length;

        public override string ToString()
        {
            return $"PGN {PGN} SA 0x{SA:X2} DA 0x{DA:X2} P {Priority} [{BitConverter.ToString(Data)}]";
        }
    }

    /// <summary>
    /// Well-known J1939 messages.
    /// </summary>
    public static class J1939
    {
        /// <summary>PGN of the request message.</summary>
        public const uint RequestPgn = 59904;

        /// <summary>PGN of the address-claim message.</summary>
        public const uint AddressClaimPgn = 60928;

        /// <summary>
        /// A global request for every node to claim its address (request PGN 59904 naming PGN 60928).
        /// </summary>
        public static J1939Message GetClaimAddressRequest()
        {
            var pgn = AddressClaimPgn;
            return new J1939Message(RequestPgn, 0xFE, 0xFF, 6, new[] { (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) });
        }
    }

    /// <summary>
    /// A client of the J1939 bus.
    /// </summary>
    public interface Ij1939Client
    {
        event EventHandler<J1939Message> J1939MessageReceived;

        bool TxMessage(J1939Message message);
    }
}
