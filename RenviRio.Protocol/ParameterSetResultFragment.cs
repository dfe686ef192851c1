/*
 * Holds one decoded set-parameter result; the id stays null and the code stays Unknown until they
 * are assigned.
 */
namespace RenviRio.Protocol
{
    public class ParameterSetResultFragment
    {
        public ParameterSetResultFragment()
        {
            ParameterId = null;
            ResultCode = ParameterResultCode.Unknown;
        }

        public ushort? ParameterId { get; set; }

        public ParameterResultCode ResultCode { get; set; }
    }
}
