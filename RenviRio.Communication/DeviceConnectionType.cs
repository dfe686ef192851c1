/*
 * Transport kinds for device connections, with Many as the zero value.
 */
namespace RenviRio.Communication
{
    public enum DeviceConnectionType
    {
        Many = 0x00,
        TCP = 0x01,
        BluetoothLE = 0x02,
        BluetoothClassic = 0x03,
        CAN = 0x04,
        Serial = 0x05
    }
}
