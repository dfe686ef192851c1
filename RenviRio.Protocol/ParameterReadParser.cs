/*
 * Parses the payload of a ReadParameterResult packet into fragments. Each fragment has a 2-byte
 * id, a 1-byte result code, a 1-byte value length and then the value bytes. Parsing stops at the
 * first fragment that does not fit, and its payload offset is reported through stoppedIndex.
 */
using System;
using System.Collections.Generic;

namespace RenviRio.Protocol
{
    public class ParameterReadParser : ParameterBaseParser
    {
        /// <summary>
        /// The feature and support getters apply these offsets to GetCompletePortion, which begins
        /// at the first byte of the whole packet.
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
        /// everything was consumed, otherwise the start of the fragment that did not fit, so a
        /// caller can tell where parsing ended.
        /// </summary>
        public static IList<ParameterReadResultFragment> GetParameterResults(Packet packet, ref int stoppedIndex)
        {
            List<ParameterReadResultFragment> list = new List<ParameterReadResultFragment>();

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
                    // the minimum size here is 3 bytes (parameter id, result) 2+1 and only if there are length, and data,
                    // this will exit without recording the value
                    // Stop parsing
                    if (remaining < FragmentSize)
                    {
                        stoppedIndex = curIndex;
                        break;
                    }
                    // The length byte at offset 3 is read only after remaining < 4 has ruled out a
                    // short fragment. With 6 bytes left and a length of 3, 6 - 4 = 2 < 3, so
                    // parsing stops.
                    if (remaining < 4 || remaining - 4 < payload.Array[payload.Offset + curIndex + 3])
                    {
                        stoppedIndex = curIndex;
                        break;
                    }
                    ParameterReadResultFragment fragment = new ParameterReadResultFragment();

                    fragment.ParameterId = BitConverter.ToUInt16(payload.Array, payload.Offset + curIndex + ParameterIdOffset);
                    fragment.ResultCode = payload.Array[payload.Offset + curIndex + ResultOffset];
                    fragment.ValueLength = payload.Array[payload.Offset + curIndex + 3];
                    // The segment points into the packet buffer, and its count equals the length
                    // byte just read.
                    ArraySegment<byte> valueBuffer = new ArraySegment<byte>(payload.Array, payload.Offset + curIndex + 4, fragment.ValueLength.Value);
                    fragment.AddValue(valueBuffer);
                    list.Add(fragment);
                    // The step is the 4-byte fragment header plus the value length. A length of 2
                    // moves the next fragment 6 bytes on.
                    curIndex += 4 + fragment.ValueLength.Value;
                }
            }

            // done is set only when the remaining count reaches exactly 0.
            if (done)
                stoppedIndex = payload.Count;

            return list;
        }


        /// <summary>
        ///     Ensures this is the appropriate packet type
        /// </summary>
        /// <param name="packet"></param>
        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
                throw new ArgumentNullException(nameof(packet));

            // Both checks run before anything is read. GetParameterResults itself does not call
            // this.
            if (packet.Type != PacketType.ReadParameterResult)
                throw new ArgumentException("Unexpected packet type found in the validation");
        }
    }
}
