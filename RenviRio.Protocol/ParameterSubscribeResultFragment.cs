/*
 * Holds one decoded subscribe result; the id stays null and the code stays Unknown until they are
 * assigned.
 */
namespace RenviRio.Protocol
{
    public class ParameterSubscribeResultFragment
    {
        public ParameterSubscribeResultFragment()
        {
            ParameterId = null;
            ResultCode = ParameterResultCode.Unknown;
        }

        public ushort? ParameterId { get; set; }

        public ParameterResultCode ResultCode { get; set; }
    }
}
