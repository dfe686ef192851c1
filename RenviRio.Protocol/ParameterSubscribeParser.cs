using System;
using System.Collections.Generic;
using System.Linq;

namespace RenviRio.Protocol
{
    public class ParameterSubscribeParser : ParameterBaseParser
    {
        /// <summary>
        /// Gets the subscribe results from the packet provided
        /// </summary>
        public static IList<ParameterSubscribeResultFragment> GetSubscribeResults(Packet packet, ref int stoppedIndex)
        {
            var results = new List<ParameterSubscribeResultFragment>();

            var payload = packet.GetPayload();

            // break into subsequence sections if not all parameters were available
            bool keepGoing = true;
            int index = 0;
            while (keepGoing)
            {
                var bytesRemaining = payload.Count - index;

                // An empty payload returns no results and sets stoppedIndex to 0.
                if (0 >= bytesRemaining)
                {
                    keepGoing = false;
                    continue;
                }

                // we need at least 3 bytes to decode
                if (FragmentSize > bytesRemaining)
                {
                    // we need to record where we stopped
                    stoppedIndex = index;
                    break;
                }

                var result = new ParameterSubscribeResultFragment();
                // payload.Offset is added because the payload is a segment inside the whole packet
                // buffer.
                result.ParameterId = BitConverter.ToUInt16(payload.Array, payload.Offset + index);
                result.ResultCode = (ParameterResultCode)payload.Array[payload.Offset + index + ResultOffset];
                results.Add(result);

                // Move the index past the parameterID + data code
                index += FragmentSize;
            }

            //completed, we did not stop
            if(!keepGoing)
            {
                stoppedIndex = payload.Count;
            }

            return results;
        }

        /// <summary>
        /// Validate the type of packet is a result
        /// </summary>
        private static void ConfirmPacketType(Packet packet)
        {
            if (packet == null)
                throw new ArgumentNullException("packet");

            if (packet.Type != PacketType.SubscribeResponse)
                throw new ArgumentException("Unexpected packet type found in the validation");
        }

    }
}
