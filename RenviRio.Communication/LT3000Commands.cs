namespace RenviRio.Communication
{
    /// <summary>
    /// The poll-slaves byte of a device information request, as DeviceInfoFormatter writes it.
    /// </summary>
    public enum LT3000Commands : byte
    {
        GetDeviceInformation = 0x00,
        GetExtendedDeviceInformation = 0x01
    }
}
