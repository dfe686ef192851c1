/*
 * The ways a device can be identified when it is referred to.
 */
namespace RenviRio.Parameters
{
    public enum DeviceIdentifier
    {
        Address,
        DeviceName,
        SerialNumber,
        SoftwarePartNumber
    }
}
