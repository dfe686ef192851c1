/*
 * Fixed 16-bit IDs of reserved parameters.
 */
namespace RenviRio.Protocol
{
    public enum ReservedParameters : ushort
    {
        /// <summary>
        /// Range start; shares its value with PARAM_RTC_TIME.
        /// </summary>
        RESERVED_PARAM_FIRST = 0xEC77,
        PARAM_RTC_TIME = 0xEC77,
        PARAM_SYSTEM_ID = 0xEC78,
        PARAM_BLUETOOTH_PAIRING_KEY = 0xEC79,
        PARAM_BLUETOOTH_DEVICE_ID = 0xEC7A,
    }
}
