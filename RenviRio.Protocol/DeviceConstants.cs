/*
 * Shared protocol constants: packet id bytes, the master node address, application sector numbers,
 * fixed byte sequences and the count of parameter ids held in reserve.
 */
namespace RenviRio.Protocol
{
    public static class DeviceConstants
    {
        public const byte PacketId0Version1 = 0x42;
        public const byte PacketId0Version2 = 0x43;
        public const byte PacketId1 = 0x50;
        public const byte MasterNodeAddress = 0x00;
        public const byte ApplicationSector1 = 4;
        public const byte ApplicationSector2 = 5;

        public static readonly byte[] LockSequence = { 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF };
        public static readonly byte[] UsbLockKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        public static readonly byte[] ConnectKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public static ushort NumberOfReservedParameters = 5000;

        /// <summary>
        /// Computed once when the type loads, from the field above: 65535 - 5000 = 60535. Later
        /// changes to NumberOfReservedParameters do not update it.
        /// </summary>
        public static ushort DateTimeParameterId = (ushort)(ushort.MaxValue - NumberOfReservedParameters);
    }
}
