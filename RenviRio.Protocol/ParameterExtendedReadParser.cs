/*
 * Parses the payload of an extended parameter read result into fragments. Each fragment has a
 * 2-byte id, a 1-byte result code, a 2-byte value length and then the value bytes. Parsing stops
 * at the first fragment that does not fit in what remains, and stoppedIndex reports where that
 * happened.
 */
using System;
using System.Collections.Generic;

namespace RenviRio.Protocol
{
    public class ParameterExtendedReadParser : ParameterBaseParser
    {
        /// <summary>
        /// GetRequestedFeature and GetSupportResult apply these offsets to GetCompletePortion,
        /// which begins at the first byte of the whole packet rather than at the payload.
        /// </summary>
        public const int FeatureOffset = 0;
        public const int FeatureSize = 2;
        public const int SupportOffset = 2;
        public const int SupportSize = 1;

        public static UInt16 GetRequestedFeature(Packet packet)
        {
            ConfirmPacketType(packet);

            ArraySegment<byte> completePortion = packet.GetCompletePortion();
            return BitConverter.ToUInt16(completePortion.Array, completePortion.Offset + FeatureOffset);
        }

        public static Byte GetSupportResult(Packet packet)
        {
            ConfirmPacketType(packet);

            ArraySegment<byte> completePortion = packet.GetCompletePortion();
            return completePortion.Array[completePortion.Offset + SupportOffset];
        }

        /// <summary>
        /// Every exit sets stoppedIndex as an offset inside the payload. It is payload.Count when
        /// everything was consumed, otherwise the start of the first fragment that did not fit.
        /// </summary>
        public static IList<ParameterExtendedReadResponseFragment> GetExtendedParameterResults(Packet packet, ref int stoppedIndex)
        {
            List<ParameterExtendedReadResponseFragment> list = new List<ParameterExtendedReadResponseFragment>();

            ArraySegment<byte> payload = packet.GetPayload();

            bool done = false;

            int curIndex = 0;
            while (!done)
            {
                int remaining = payload.Count - curIndex;
                if (remaining == 0)
                    done = true;
                else
                {
                    if (remaining < FragmentSize)
                    {
                        stoppedIndex = curIndex;
                        break;
                    }
                    // The remaining < 5 test comes first, so the length at bytes 3 and 4 is read
                    // only when both bytes exist. With 7 bytes left and a length of 4, 7 - 5 = 2 <
                    // 4, so parsing stops.
                    if (remaining < 5 || remaining - 5 < BitConverter.ToUInt16(payload.Array, payload.Offset + curIndex + 3))
                    {
                        stoppedIndex = curIndex;
                        break;
                    }
                    ParameterExtendedReadResponseFragment fragment = new ParameterExtendedReadResponseFragment
                    {
                        ParameterId = BitConverter.ToUInt16(payload.Array, payload.Offset + curIndex + ParameterIdOffset),
                        ResultCode = payload.Array[payload.Offset + curIndex + ResultOffset],
                        ValueLength = BitConverter.ToUInt16(payload.Array, payload.Offset + curIndex + 3)
                    };

                    // This segment points into the packet buffer. AddValue copies it into the
                    // fragment's own array.
                    ArraySegment<byte> valueBuffer = new ArraySegment<byte>(payload.Array, payload.Offset + curIndex + 5, fragment.ValueLength.Value);
                    fragment.AddValue(valueBuffer);
                    list.Add(fragment);
                    // The step is the 5-byte fragment header plus the value length. A fragment
                    // with a length of 2 moves the next fragment 7 bytes on.
                    curIndex = curIndex + 5 + fragment.ValueLength.Value;


                }
            }

            // done is set only when the remaining count reaches exactly 0.
            if (done)
                stoppedIndex = payload.Count;

            return list;

        }

        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
                throw new ArgumentNullException(nameof(packet));

            if (packet.Type != PacketType.ParameterExtendedReadResult)
                throw new ArgumentException("Unexpected packet type found in the validation");
        }

    }
}
