/*
 * One-byte codes that tag each packet on the wire. Most requests take an even value and their
 * reply the next odd one, so each pair sits side by side.
 */
namespace RenviRio.Protocol
{
    public enum PacketType : byte
    {
        Connect                  = 0x02,
        ConnectResponse          = 0x03,

        SectorEraseRequest       = 0x04,
        SectorEraseResponse      = 0x05,

        DeviceInfoRequest        = 0x06,
        DeviceInfoResponse       = 0x07,

        ProgramDataRequest       = 0x08,
        ProgramDataResponse      = 0x09,

        ProgramDone              = 0x0A,

        Disconnect               = 0x0B,
        /// <summary>
        /// The reply to ProgramDone breaks that pattern at 0x12, since the value after ProgramDone,
        /// 0x0B, is Disconnect.
        /// </summary>
        ProgramDoneResponse      = 0x12,

        /// <summary>
        /// Reboot has no reply code defined here.
        /// </summary>
        RebootRequest            = 0x10,

        FileOperation            = 0x14,
        FileOperationResponse    = 0x15,

        FileWrite                = 0x16,
        FileWriteResponse        = 0x17,

        FileRead                 = 0x18,
        FileReadResponse         = 0x19,

        FeatureQuery             = 0x1A,
        FeatureQueryResponse     = 0x1B,

        ParameterTransaction     = 0x1C,
        ParameterTransactionResult       = 0x1D,

        ReadParameter            = 0x1E,
        ReadParameterResult      = 0x1F,

        SetParameter             = 0x20,
        SetParameterResult       = 0x21,

        /// <summary>
        /// CAN and debug messages have no paired reply code.
        /// </summary>
        CanMessage               = 0x24,

        DebugMessage             = 0x25,

        TaskInfoRequest          = 0x26,
        TaskInfoResponse         = 0x27,

        SubscribeRequest         = 0x28,
        SubscribeResponse        = 0x29,

        ParameterExtendedReadRequest = 0x2A,
        ParameterExtendedReadResult  = 0x2B,

        UDPConfigRequest         = 0x2E,
        UDPConfigResponse        = 0x2F,

        /// <summary>
        /// Uppercase 0X is the same hex prefix as 0x.
        /// </summary>
        DeviceInfoVerboseRequest = 0X30,
        DeviceInfoVerboseResponse= 0X31,

    }
}
