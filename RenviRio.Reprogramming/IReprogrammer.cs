/*
 * Declares the contract for reprogramming a device over an IDeviceConnection from a named file's
 * bytes, in blocking and Task-based forms, together with cancellation, a state query and a status
 * event. The enums list the stages a run passes through, the overall status codes, and the
 * per-step result codes for connect, sector erase, data transfer and programming done.
 */
using RenviRio.Communication;
using System;
using System.Threading.Tasks;

namespace RenviRio.Reprogramming
{
    public interface IReprogrammer
    {
        bool StartReprogram(IDeviceConnection targetDevice, string fileName, byte[] fileContents);

        Task<bool> StartReprogramAsync(IDeviceConnection targetDevice, string fileName, byte[] fileContents);

        bool CancelReprogram();

        Task<bool> CancelReprogramAsync();

        ReprogramState GetState();

        event EventHandler<ReprogramEventArgs> ReprogramStatusUpdate;
    }

    /// <summary>
    /// Lists the stages of a run plus the two end states, Succeeded and Failed. Values follow
    /// declaration order from 0, so inserting a member renumbers every later one.
    /// </summary>
    public enum ReprogramState
    {
        NotStarted = 0,
        Start,
        Connecting,
        Disconnecting,
        Rebooting,
        ErasingSector,
        TransferringReprogrammingData,
        ReprogramFinalizing,
        Succeeded,
        Failed
    }

    /// <summary>
    /// Each stage that can fail has both a plain failure code and a timeout code. There is also a
    /// general timeout code and a code for cancellation by the user.
    /// </summary>
    public enum ReprogramStatusCode
    {
        OK = 0,
        SUCCESS,
        FAILED_ON_CONNECT,
        FAILED_ON_REBOOT,
        FAILED_ON_SECTOR_ERASE,
        FAILED_ON_DATA_TRANSFER,
        FAILED_ON_REPROGRAM_FINALIZATION,
        FAILED_DUE_TO_TIMEOUT,
        FAILED_DUE_TO_TIMEOUT_ON_CONNECT,
        FAILED_DUE_TO_TIMEOUT_ON_REBOOT,
        FAILED_DUE_TO_TIMEOUT_ON_SECTOR_ERASE,
        FAILED_DUE_TO_TIMEOUT_ON_DATA_TRANSFER,
        FAILED_DUE_TO_TIMEOUT_ON_REPROGRAM_FINALIZATION,
        CANCELLATION_REQUESTED_BY_USER
    }

    public enum ConnectResultCode
    {
        Success = 0,
        KeyValidationFailed,
        NotVerified,
        NotSupported
    }

    /// <summary>
    /// The first eight values match ProgramDataResultCode, so the flash error codes have the same
    /// numbers in both enums. After those, the two lists differ.
    /// </summary>
    public enum EraseSectorResultCode
    {
        Success = 0,
        FlashBusy,
        FlashErrorPGS,
        FlashErrorPGP,
        FlashErrorPGA,
        FlashErrorWRP,
        FlashErrorProgram,
        FlashErrorOperation,
        InvalidSector,
        NotConnected,
        NotSupported
    }

    public enum ProgramDataResultCode
    {
        Success = 0,
        FlashBusy,
        FlashErrorPGS,
        FlashErrorPGP,
        FlashErrorPGA,
        FlashErrorWRP,
        FlashErrorProgram,
        FlashErrorOperation,
        InvalidAddress,
        InvalidFormat,
        NotConnected,
        NotSupported
    }

    public enum ProgramDoneResultCode
    {
        Success = 0,
        CrcFailed,
        HardwarePlatformWrong,
        NotConnected,
        PfwVersionTooLow,
        NotSupported
    }
}
