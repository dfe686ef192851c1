/*
 * Lists the sources that can be reported as the cause of an error, with zero meaning no error and
 * each fault or initialisation step given its own number.
 */
namespace RenviRio.Protocol
{
    public enum ErrorSource
    {
        /// <summary>
        /// Zero is the enum's default, so an ErrorSource that was never assigned reads as NoError.
        /// </summary>
        NoError = 0,

        UartInit = 1,
        CanInit = 2,
        DigitalInputInit = 3,
        FlashWrite = 4,
        InputInit = 5,
        PelsalixMessageProtocolInit = 6,
        LedInit = 7,
        NandFatInit = 8,
        OutputFaultMonitoringInit = 9,
        MainTaskInit = 10,


        RtosMallocFailed = 11,
        RtosStackOverflow = 12,



        WifiInit = 13,
        HardFault = 14,
        MemManage = 15,
        BusFault = 16,
        UsageFault = 17,

        I2CInit = 18,
        RtosAssertFailed = 19,
        RtcInit = 20,

        BluetoothInit = 21,

        DebugInit = 22,
        SpiInit = 23,
        MagnetometerInit = 24,
        AccelerometerInit = 25,
        ExternalAdcInit = 26,
        CharacterDisplayInit = 27,

        LightSensorInit = 28,
        ShiftRegisterInit = 29,

        SpiTransfer = 30,

        AnalogOutputsInit = 31,

        PfwAssertFailed = 32,

        /// <summary>
        /// The values run without gaps from 0 to 33, so a new source fits at 34 without renumbering
        /// any existing one.
        /// </summary>
        XbeeInit = 33
    }
}
