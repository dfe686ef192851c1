using System;
using System.Collections.Generic;
using System.Linq;

namespace RenviRio.Protocol
{
    public class ParameterSetParser : ParameterBaseParser
    {
        /// <summary>
        /// Gets the set parameter results from the packet provided
        /// </summary>
        public static IList<ParameterSetResultFragment> GetParameterResults(Packet packet, ref int stoppedIndex)
        {
            var results = new List<ParameterSetResultFragment>();

            var payload = packet.GetPayload();

            // break into subsequence sections if not all parameters were available
            bool completed = false;
            int index = 0;
            while (!completed)
            {
                var bytesRemaining = payload.Count - index;

                // An empty payload returns no results and sets stoppedIndex to 0.
                if (0 >= bytesRemaining)
                {
                    completed = true;
                    continue;
                }

                // we need at least 3 bytes to decode
                if (FragmentSize > bytesRemaining)
                {
                    // we need to record where we stopped
                    stoppedIndex = index;
                    break;
                }

                var result = new ParameterSetResultFragment();
                // payload.Offset is added because the payload is a segment inside the whole packet
                // buffer.
                result.ParameterId = BitConverter.ToUInt16(payload.Array, payload.Offset + index);
                result.ResultCode = (ParameterResultCode)payload.Array[payload.Offset + index + ResultOffset];
                results.Add(result);

                // Move the index past the parameterID + data code
                index += FragmentSize;
            }

            //completed, we did not stop
            if (completed)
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

            if (packet.Type != PacketType.SetParameterResult)
                throw new ArgumentException("Unexpected packet type found in the validation");
        }
    }
}
