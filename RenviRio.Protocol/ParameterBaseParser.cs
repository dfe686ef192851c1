namespace RenviRio.Protocol
{
    public class ParameterBaseParser
    {
        public const int ParameterIdOffset = 0;

        /// <summary>
        /// Each result fragment starts with a 2-byte parameter id followed by a 1-byte result code.
        /// </summary>
        public const int ResultOffset = 2;

        /// <summary>
        /// Parameter Type Length ControlValue|Text (fragment size)
        /// </summary>
        /// <remarks>
        /// Size is subject to change based on parameter type.  Additional protocol adjustments are needed before this
        /// will be possible
        /// </remarks>
        public const int FragmentSize = 3;
    }
}
