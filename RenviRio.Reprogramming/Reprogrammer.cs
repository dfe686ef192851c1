/*
 * Reprograms a connected device from the text of a HEX file by walking a Stateless state machine
 * from Start through Connecting, Rebooting, ErasingSector, TransferringReprogrammingData and
 * ReprogramFinalizing to Disconnecting, and from there to Succeeded or Failed. Each state's entry
 * handler sends one packet through Send, which blocks on a shared event. The device's
 * PacketReceived callback sets that event on a positive response or cancels a shared token on a
 * negative one, and the handler then fires the next trigger or Failed. A user cancel sets the
 * status and cancels the same token, and the thread that started the run then fails the machine.
 * Status, state and percentage progress go out through ReprogramStatusUpdate on each state entry
 * and as data is sent, and the per-run fields are cleared once the run reaches Succeeded or
 * Failed.
 */
using Common.Logging;
using Common.Tools;
using RenviRio.Communication;
using RenviRio.Protocol;
using RenviRio.Reprogramming.HexClasses;
using RenviRio.Reprogramming.PacketClasses;
using RenviRio.Reprogramming.Parsers;
using Stateless;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRio.Reprogramming
{
    /// <summary>
    /// Drives the reprogramming of a device through a state machine:
    /// connect, reboot, erase sector, transfer data, finalize and disconnect.
    /// </summary>
    public class Reprogrammer : IReprogrammer
    {
        /// <summary>
        /// Null until the first start, which GetState reports as NotStarted; each start replaces it
        /// with a freshly configured machine.
        /// </summary>
        private StateMachine<ReprogramState, Trigger> _reprogram;
        /// <summary>
        /// In-memory view of the file contents; InitReprogramming reads it twice through the reader
        /// below and rewinds both in between.
        /// </summary>
        private MemoryStream _stream;
        private StreamReader _fileStreamReader;
        private IDeviceConnection _targetDevice;
        private string _fileName;
        /// <summary>
        /// Bytes sent per programming data packet, taken from the file and adjusted by
        /// InitReprogramming; zero when no run is active.
        /// </summary>
        private uint _maxRecordSize;
        /// <summary>
        /// _baseAddress is the address from the file that every data packet adds _nextAddress to,
        /// and _nextAddress is the offset into _applicationData of the next chunk to send.
        /// </summary>
        private uint _baseAddress;
        private uint _nextAddress;
        /// <summary>
        /// Image read from the file; its length decides when the transfer is complete and is the
        /// divisor for progress.
        /// </summary>
        private byte[] _applicationData;
        /// <summary>
        /// Last reported progress percentage; it can exceed 100 after the last chunk, so it is
        /// capped with Math.Min whenever it is put into an event.
        /// </summary>
        private long _reprogrammingProgress;
        /// <summary>
        /// Set by the packet callback on a positive response and waited on by Send; Send resets it
        /// before each attempt so an earlier response cannot satisfy a later wait.
        /// </summary>
        private ManualResetEventSlim _receiveResponseEvent;
        /// <summary>
        /// Cancelled both by a user cancel and by the packet callback on a negative response, and
        /// either one ends Send's wait; Send replaces it with a fresh source after catching the
        /// cancel, and _cancellationToken is re-read from the new source.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Per-attempt waits in milliseconds; Send makes up to three attempts, so a stage can wait
        /// up to three times its timeout before failing.
        /// </summary>
        private int _connectTimeout;
        private int _rebootTimeout;
        private int _sectorEraseTimeout;
        private int _programmingDataTimeout;
        /// <summary>
        /// Last result code parsed for each stage, stored by the packet callback so the stage
        /// handler can log why its Send returned false.
        /// </summary>
        private ConnectResultCode _connectResult;
        private ConnectResultCode _rebootResult;
        private EraseSectorResultCode _sectorEraseResult;
        private ProgramDataResultCode _reprogramDataTransferResult;
        private ProgramDoneResultCode _reprogramDoneResult;
        private ILog _logger;
        /// <summary>
        /// Shared between the handlers and the cancel path: CANCELLATION_REQUESTED_BY_USER stops
        /// Send and the transfer loop, FAILED_DUE_TO_TIMEOUT is set by Send and then refined by the
        /// handler, and SUCCESS is what lets Disconnecting end in Succeeded.
        /// </summary>
        private ReprogramStatusCode _reprogrammingStatus;

        /// <summary>
        /// Raised whenever the reprogramming state, status or progress changes.
        /// </summary>
        public event EventHandler<ReprogramEventArgs> ReprogramStatusUpdate;

        /// <summary>
        /// Each timeout covers one response attempt; with the defaults a sector erase can take up
        /// to 3 × 10000 ms before it counts as a timeout.
        /// </summary>
        public Reprogrammer(ILogProvider logProvider, int connectTimeout = 5000, int rebootTimeout = 5000, int sectorEraseTimeout = 10000, int programmingDataTimeout = 5000)
        {
            _maxRecordSize = 0;
            _baseAddress = 0;
            _nextAddress = 0;
            _applicationData = null;
            _reprogrammingProgress = 0;
            _receiveResponseEvent = new ManualResetEventSlim(false);
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            _connectTimeout = connectTimeout;
            _rebootTimeout = rebootTimeout;
            _sectorEraseTimeout = sectorEraseTimeout;
            _programmingDataTimeout = programmingDataTimeout;
            _reprogrammingStatus = ReprogramStatusCode.OK;
            _logger = logProvider.GetLogger<Reprogrammer>();
            _logger.Debug("Started!");
        }

        /// <summary>
        /// Runs the whole sequence on the caller's thread and returns when the machine stops;
        /// unlike StartReprogramAsync it checks neither the hardware platform nor the current state
        /// first.
        /// </summary>
        public bool StartReprogram(IDeviceConnection targetDevice, string fileName, byte[] fileContents)
        {
            _targetDevice = targetDevice;
            return InitReprogrammerStateMachine(fileName, fileContents);
        }

        public async Task<bool> StartReprogramAsync(IDeviceConnection targetDevice, string fileName, byte[] fileContents)
        {
            _targetDevice = targetDevice;
            bool result = false;

            // If the file's platform prefix does not suit the device, false is returned without
            // touching the device.
            if (ValidateHardwarePlatform(fileName, _targetDevice))
            {
                // A run starts only when none is active: no machine yet, or one resting in Start,
                // Succeeded or Failed; otherwise the result stays false.
                if (_reprogram == null ||
                    _reprogram.State == ReprogramState.Start ||
                    _reprogram.State == ReprogramState.Succeeded ||
                    _reprogram.State == ReprogramState.Failed)
                {
                    if (_targetDevice != null && _targetDevice.DeviceInformation != null)
                    {
                        _logger.InfoFormat("Reprogram Requested for " + DeviceConnection.GetDeviceConnectionString(_targetDevice));
                    }

                    // The blocking state machine runs on a pool thread so the caller's thread is
                    // free; the result is true unless the machine ended in Failed.
                    result = await Task.Run(() => InitReprogrammerStateMachine(fileName, fileContents)).ConfigureAwait(false);
                }
            }
            else
            {
                _logger.Warn(".hex file prefix does not match target device platform, or .hex file does not have a prefix for target device with platform id >= 17. ");
            }

            return result;
        }

        /// <summary>
        /// A file without a 'p' prefix (id -1) is accepted only for platform ids below 17;
        /// otherwise the ids must be equal, so 'p17app.hex' matches only platform 17, and 'app.hex'
        /// matches platform 5 but not 17.
        /// </summary>
        public bool ValidateHardwarePlatform(string fileName, IDeviceConnection targetDevice)
        {
            int filePlatformId = GetPlatFormIdFromFileName(fileName);
            int targetPlatformId = (int)targetDevice.DeviceInformation.HardwarePlatform;

            return (filePlatformId < 0 && targetPlatformId < 17) || targetPlatformId == filePlatformId;
        }

        public int GetPlatFormIdFromFileName(string fileName)
        {
            // An empty name throws here, since index 0 does not exist.
            char firstChar = fileName[0];
            int platformId = -1;

            // Only a lowercase 'p' counts as a prefix; any other first character leaves the id at
            // -1.
            if (firstChar == 'p')
            {
                string digits = "";
                string remainder = fileName.Substring(1);

                // Collects the leading run of digits after 'p', so 'p12abc.hex' gives "12", while
                // 'pabc.hex' gives an empty string and id -1 with no warning.
                foreach (char c in remainder)
                {
                    if (!char.IsDigit(c))
                    {
                        break;
                    }
                    digits += c.ToString();
                }

                if (digits.Length > 0)
                {
                    int parsedId;
                    // TryParse fails when the digits exceed the int range; that is logged and
                    // leaves -1.
                    if (int.TryParse(digits, out parsedId))
                    {
                        platformId = parsedId;
                    }
                    else
                    {
                        _logger.Warn("File Name Format Error, it does not have valid prefix 'p<platform_id>'.");
                    }
                }
            }

            return platformId;
        }

        private bool InitReprogrammerStateMachine(string fileName, byte[] fileContents)
        {
            _fileName = fileName;
            // Wraps the bytes in a new stream and reader for this run; the file itself is parsed
            // later, on entry to Connecting.
            _stream = new MemoryStream(fileContents);
            _fileStreamReader = new StreamReader(_stream);
            _reprogram = new StateMachine<ReprogramState, Trigger>(ReprogramState.Start);

            // Removing before adding keeps this instance subscribed once even if an earlier run
            // left its handler attached, since ResetReprogrammingVariables unsubscribes only when
            // a run ends.
            _targetDevice.PacketReceived -= _targetDevice_PacketReceived;
            _targetDevice.PacketReceived += _targetDevice_PacketReceived;

            _reprogram.Configure(ReprogramState.Start)
                .Permit(Trigger.ReprogramRequested, ReprogramState.Connecting);

            // A connect failure goes straight to Failed, while every later stage fails through
            // Disconnecting so the device is sent a disconnect packet first.
            _reprogram.Configure(ReprogramState.Connecting)
                .OnEntry(t => OnConnectRequested())
                .Permit(Trigger.Failed, ReprogramState.Failed)
                .Permit(Trigger.Connected, ReprogramState.Rebooting);

            _reprogram.Configure(ReprogramState.Rebooting)
                .OnEntry(t => OnRebootRequested())
                .Permit(Trigger.Failed, ReprogramState.Disconnecting)
                .Permit(Trigger.Rebooted, ReprogramState.ErasingSector);

            _reprogram.Configure(ReprogramState.ErasingSector)
                .OnEntry(t => OnSectorEraseRequested())
                .Permit(Trigger.Failed, ReprogramState.Disconnecting)
                .Permit(Trigger.SectorErased, ReprogramState.TransferringReprogrammingData);

            _reprogram.Configure(ReprogramState.TransferringReprogrammingData)
                .OnEntry(t => OnReprogrammingDataTransferRequested())
                .Permit(Trigger.Failed, ReprogramState.Disconnecting)
                .Permit(Trigger.ReprogramDataTransferred, ReprogramState.ReprogramFinalizing);

            // Both outcomes lead to Disconnecting; OnDisconnectRequested then picks Succeeded or
            // Failed from whether the status is SUCCESS.
            _reprogram.Configure(ReprogramState.ReprogramFinalizing)
                .OnEntry(t => OnReprogramFinalizationRequested())
                .Permit(Trigger.Failed, ReprogramState.Disconnecting)
                .Permit(Trigger.Reprogrammed, ReprogramState.Disconnecting);

            _reprogram.Configure(ReprogramState.Disconnecting)
                .OnEntry(t => OnDisconnectRequested())
                .Permit(Trigger.Failed, ReprogramState.Failed)
                .Permit(Trigger.Disconnected, ReprogramState.Succeeded);

            _reprogram.Configure(ReprogramState.Succeeded)
                .OnEntry(t => OnSucceeded())
                .Permit(Trigger.ReprogramRequested, ReprogramState.Connecting);

            _reprogram.Configure(ReprogramState.Failed)
                .OnEntry(t => OnFailure())
                .Permit(Trigger.ReprogramRequested, ReprogramState.Connecting);

            // Each OnEntry fires the next trigger itself, so this call returns only when the
            // machine has reached Succeeded or Failed, or a handler has stopped on a cancel.
            _reprogram.Fire(Trigger.ReprogramRequested);

            // A cancel only stops the handlers, so the run is failed here, on the thread that
            // drives the machine, unless it has already ended.
            if (_reprogrammingStatus == ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER && _reprogram.CanFire(Trigger.Failed))
            {
                // For example, a cancel during Rebooting leaves the machine in Rebooting; Failed
                // then moves it to Disconnecting, which sends the disconnect packet and, as the
                // status is not SUCCESS, ends in Failed.
                _reprogram.Fire(Trigger.Failed);
            }

            return _reprogram.State != ReprogramState.Failed;
        }

        /// <summary>
        /// Runs the cancel on the caller's thread; the result is true only when a run was in
        /// progress, because ProcessCancelRequest itself returns true.
        /// </summary>
        public bool CancelReprogram()
        {
            // As with the async cancel, only a run in progress is cancelled.
            return _reprogram != null &&
                _reprogram.State != ReprogramState.Succeeded &&
                _reprogram.State != ReprogramState.Failed &&
                ProcessCancelRequest();
        }

        /// <summary>
        /// Same check as CancelReprogram, but the cancel itself is queued to a pool thread.
        /// </summary>
        public async Task<bool> CancelReprogramAsync()
        {
            bool result = false;

            if (_reprogram != null &&
                _reprogram.State != ReprogramState.Succeeded &&
                _reprogram.State != ReprogramState.Failed)
            {
                result = await Task.Run(() => ProcessCancelRequest()).ConfigureAwait(false);
            }

            return result;
        }

        private bool ProcessCancelRequest()
        {
            _logger.Debug("Cancellation requested by the user");
            // Set before cancelling the token so that when Send's wait ends, its loop and the
            // stage handler already see a user cancel rather than a device rejection, and do not
            // fire Failed themselves.
            _reprogrammingStatus = ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER;
            // The cancelled wait ends the handler, and the thread running the machine then fires
            // Failed itself.
            _cancellationTokenSource.Cancel();
            return true;
        }

        public ReprogramState GetState()
        {
            // Before the first start there is no machine, so NotStarted is reported; after a run
            // the state stays Succeeded or Failed until the next start.
            if (_reprogram == null)
            {
                return ReprogramState.NotStarted;
            }
            return _reprogram.State;
        }

        /// <summary>
        /// Runs on whatever thread the connection raises PacketReceived on, and matches each packet
        /// against the response the current state expects; other packet types, and packets in any
        /// other state, are ignored. A positive result sets the event Send waits on, and any other
        /// result cancels the shared token so the wait ends at once instead of timing out.
        /// </summary>
        private void _targetDevice_PacketReceived(IDeviceConnection device, PacketReceivedEventArgs e)
        {
            switch (_reprogram.State)
            {
                case ReprogramState.Connecting:
                    if (e.ReceivedPacket.Packet.Type == PacketType.ConnectResponse)
                    {
                        _connectResult = (ConnectResultCode)ConnectionResultParser.GetResult(e.ReceivedPacket.Packet);
                        if (_connectResult == ConnectResultCode.Success)
                        {
                            _receiveResponseEvent.Set();
                        }
                        else
                        {
                            _cancellationTokenSource.Cancel();
                        }
                    }
                    break;

                case ReprogramState.Rebooting:
                    // The reboot is confirmed by another connect response, parsed the same way as
                    // in Connecting.
                    if (e.ReceivedPacket.Packet.Type == PacketType.ConnectResponse)
                    {
                        _rebootResult = (ConnectResultCode)ConnectionResultParser.GetResult(e.ReceivedPacket.Packet);
                        if (_rebootResult == ConnectResultCode.Success)
                        {
                            _receiveResponseEvent.Set();
                        }
                        else
                        {
                            _cancellationTokenSource.Cancel();
                        }
                    }
                    break;

                case ReprogramState.ErasingSector:
                    if (e.ReceivedPacket.Packet.Type == PacketType.SectorEraseResponse)
                    {
                        _sectorEraseResult = SectorEraseResultParser.GetResult(e.ReceivedPacket.Packet);
                        if (_sectorEraseResult == EraseSectorResultCode.Success)
                        {
                            _receiveResponseEvent.Set();
                        }
                        else
                        {
                            _cancellationTokenSource.Cancel();
                        }
                    }
                    break;

                case ReprogramState.TransferringReprogrammingData:
                    if (e.ReceivedPacket.Packet.Type == PacketType.ProgramDataResponse)
                    {
                        // A byte outside the enum becomes an undefined value, which
                        // OnReprogrammingDataTransferRequested logs as an unknown result.
                        _reprogramDataTransferResult = ProgrammingDataResponseParser.GetResultCode(e.ReceivedPacket.Packet);
                        if (_reprogramDataTransferResult == ProgramDataResultCode.Success)
                        {
                            _receiveResponseEvent.Set();
                        }
                        else
                        {
                            _cancellationTokenSource.Cancel();
                        }
                    }
                    break;

                case ReprogramState.ReprogramFinalizing:
                    if (e.ReceivedPacket.Packet.Type == PacketType.ProgramDoneResponse)
                    {
                        // The raw byte is cast the same way, so an undefined finalization code is
                        // kept for the handler to log as unknown.
                        _reprogramDoneResult = (ProgramDoneResultCode)ProgrammingDoneResponseParser.GetResultCode(e.ReceivedPacket.Packet);
                        if (_reprogramDoneResult == ProgramDoneResultCode.Success)
                        {
                            _receiveResponseEvent.Set();
                        }
                        else
                        {
                            _cancellationTokenSource.Cancel();
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Sends a packet and waits for its response, retrying up to three times.
        /// </summary>
        private bool Send(Packet packet, int timeout)
        {
            // retries-- > 0 tests 3, 2 and 1, giving three attempts; the loop also stops on a
            // response or on a user cancel.
            int retries = 3;
            bool timedOut = false;
            bool responseReceived = false;

            while (retries-- > 0 &&
                   _reprogrammingStatus != ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER &&
                   !responseReceived)
            {
                // Cleared before sending so that only a response to this attempt can end the wait.
                _receiveResponseEvent.Reset();

                // When the connection refuses the packet there is no wait and the next attempt
                // follows at once; three refusals return false with timedOut false, so the caller
                // reports a stage failure rather than a timeout.
                if (_targetDevice.Send(packet))
                {
                    try
                    {
                        // Wait returns true when the callback set the event, false when the
                        // timeout passes, and throws OperationCanceledException when the token is
                        // cancelled.
                        if (_receiveResponseEvent.Wait(timeout, _cancellationToken))
                        {
                            timedOut = false;
                            responseReceived = true;
                        }
                        else if (!_cancellationToken.IsCancellationRequested)
                        {
                            timedOut = true;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.Debug("Operation canceled while waiting for a response packet");
                        // A cancelled source cannot be reset, so it is replaced for later waits.
                        // After a device rejection the status is not a user cancel, so the loop
                        // sends the packet again while attempts remain; after a user cancel the
                        // loop stops.
                        _cancellationTokenSource.Dispose();
                        _cancellationTokenSource = new CancellationTokenSource();
                        _cancellationToken = _cancellationTokenSource.Token;
                        // Only the last attempt decides timedOut, so a timeout followed by a
                        // rejection is reported as a rejection.
                        timedOut = false;
                    }
                }
                else
                {
                    _logger.Error("Reprogrammer failed to send a packet");
                }
            }

            if (timedOut)
            {
                // This status is generic; each stage handler checks for it and replaces it with
                // its own timeout code.
                _reprogrammingStatus = ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT;
            }

            return responseReceived;
        }

        private void OnConnectRequested()
        {
            _logger.Debug("OnConnectRequested");
            // Every state entry first reports the current status and state; progress is 0 until
            // data is sent.
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, 0));

            // The file is read before anything is sent, so a file that cannot be programmed
            // leaves the device's firmware in place. This compares exactly, so ".HEX" is rejected.
            if (Path.GetExtension(_fileName) != ".hex")
            {
                _logger.Error("Reprogrammer data transfer failed due to the program file not being a HEX file");
                _reprogrammingStatus = ReprogramStatusCode.FAILED_ON_DATA_TRANSFER;
                _reprogram.Fire(Trigger.Failed);
                return;
            }

            // Parses the file into _applicationData, _baseAddress and _maxRecordSize; a parse
            // failure fails the run before the device is contacted.
            if (!InitReprogramming())
            {
                _logger.Error("Reprogrammer failed to initialize data transfer variables");
                _reprogrammingStatus = ReprogramStatusCode.FAILED_ON_DATA_TRANSFER;
                _reprogram.Fire(Trigger.Failed);
                return;
            }

            if (Send(ReprogrammingPacketFactory.GetConnectPacket(_targetDevice.Address), _connectTimeout))
            {
                _reprogram.Fire(Trigger.Connected);
            }
            else if (_reprogrammingStatus == ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT)
            {
                // Send leaves FAILED_DUE_TO_TIMEOUT only when its last attempt timed out.
                _logger.Error("Reprogrammer timed out while trying to connect");
                _reprogrammingStatus = ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT_ON_CONNECT;
                _reprogram.Fire(Trigger.Failed);
            }
            else if (_reprogrammingStatus != ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER)
            {
                // Here Send failed without a timeout or a user cancel, after device rejections or
                // refused sends; the stored code only picks the log message. A user cancel skips
                // all branches and fires nothing, so the starting thread can fail the machine.
                if (_connectResult == ConnectResultCode.KeyValidationFailed)
                {
                    _logger.Error("Reprogrammer failed to connect to the controller due to a key validation failure");
                }
                else
                {
                    _logger.Error("Reprogrammer failed to connect to the controller due to an unknown error");
                }
                _reprogrammingStatus = ReprogramStatusCode.FAILED_ON_CONNECT;
                _reprogram.Fire(Trigger.Failed);
            }
        }

        private void OnRebootRequested()
        {
            _logger.Debug("OnRebootRequested");
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, 0));

            // Same outcome handling as OnConnectRequested: success fires Rebooted, a timeout and
            // other failures get reboot-specific codes, and a user cancel fires nothing.
            if (Send(ReprogrammingPacketFactory.GetRebootPacket(_targetDevice.Address), _rebootTimeout))
            {
                _reprogram.Fire(Trigger.Rebooted);
            }
            else if (_reprogrammingStatus == ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT)
            {
                _logger.Error("Reprogrammer timed out while trying to reboot the device");
                _reprogrammingStatus = ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT_ON_REBOOT;
                _reprogram.Fire(Trigger.Failed);
            }
            else if (_reprogrammingStatus != ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER)
            {
                _logger.Error("Reprogrammer failed on device reboot");
                _reprogrammingStatus = ReprogramStatusCode.FAILED_ON_REBOOT;
                _reprogram.Fire(Trigger.Failed);
            }
        }

        private void OnSectorEraseRequested()
        {
            _logger.Debug("OnSectorEraseRequested");
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, 0));

            // The erase packet depends on the hardware platform, which is read from the device
            // information at this point.
            HardwarePlatForm platform = _targetDevice.DeviceInformation.HardwarePlatform;

            if (Send(ReprogrammingPacketFactory.GetSectorErasePacket(_targetDevice.Address, platform), _sectorEraseTimeout))
            {
                _reprogram.Fire(Trigger.SectorErased);
            }
            else if (_reprogrammingStatus == ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT)
            {
                _logger.Error("Reprogrammer timed out while trying to erase a sector on the device");
                _reprogrammingStatus = ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT_ON_SECTOR_ERASE;
                _reprogram.Fire(Trigger.Failed);
            }
            else if (_reprogrammingStatus != ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER)
            {
                _logger.Error("Reprogrammer failed on sector erase");
                _reprogrammingStatus = ReprogramStatusCode.FAILED_ON_SECTOR_ERASE;
                _reprogram.Fire(Trigger.Failed);
            }
        }

        private void OnReprogrammingDataTransferRequested()
        {
            byte[] dataChunk = null;
            long progress = 0;
            bool sendSucceeded = true;
            bool transferComplete = false;

            _logger.Debug("OnReprogrammingDataTransferRequested");
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, 0));

            // Full-size buffer reused for every chunk; PrepPayload swaps it for a shorter one only
            // for the last, partial chunk.
            dataChunk = new byte[(int)_maxRecordSize];

            // Stops after the last chunk, after a failed send (whose branch below has already
            // fired Failed), or on a user cancel, which fires nothing here.
            while (!transferComplete && sendSucceeded &&
                   _reprogrammingStatus != ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER)
            {
                PrepPayload(ref dataChunk);

                // Each chunk goes to the base address plus its offset in the image, so with base
                // 0x1000 and 248-byte records the second chunk is sent to 0x10F8.
                sendSucceeded = Send(ReprogrammingPacketFactory.GetProgrammingDataPacket(_targetDevice.Address, _baseAddress + _nextAddress, dataChunk), _programmingDataTimeout);

                if (sendSucceeded)
                {
                    // The offset advances by a full record even after a shorter last chunk, so it
                    // can pass the image length; that is why completion uses >=.
                    _nextAddress += _maxRecordSize;

                    if (_nextAddress >= _applicationData.Length)
                    {
                        transferComplete = true;
                    }

                    // Example with a 1000-byte image and 248-byte records: offsets 248, 496, 744
                    // and 992 give 24, 49, 74 and 99, and the last chunk moves the offset to 1240,
                    // giving 124, which the event caps at 100.
                    progress = (long)(_nextAddress * 100u) / _applicationData.Length;

                    // An event is raised only when the integer percentage changes, not once per
                    // chunk.
                    if (_reprogrammingProgress != progress)
                    {
                        _reprogrammingProgress = progress;
                        _logger.DebugFormat("Sending {0}", _reprogrammingProgress);
                        ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, (short)Math.Min(_reprogrammingProgress, 100L)));
                    }
                }
                else if (_reprogrammingStatus == ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT)
                {
                    _logger.Error("Reprogrammer timed out while transmitting reprogramming data to the device");
                    _reprogrammingStatus = ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT_ON_DATA_TRANSFER;
                    _reprogram.Fire(Trigger.Failed);
                }
                else if (_reprogrammingStatus != ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER)
                {
                    // Enum.IsDefined only chooses between the two log messages, for a device code
                    // inside or outside ProgramDataResultCode.
                    if (Enum.IsDefined(typeof(ProgramDataResultCode), (int)_reprogramDataTransferResult))
                    {
                        _logger.ErrorFormat("Reprogrammer data transfer failed with result code {0}", _reprogramDataTransferResult.ToString());
                    }
                    else
                    {
                        _logger.ErrorFormat("Reprogrammer data transfer failed with unknown result {0}", _reprogramDataTransferResult.ToString());
                    }
                    _reprogrammingStatus = ReprogramStatusCode.FAILED_ON_DATA_TRANSFER;
                    _reprogram.Fire(Trigger.Failed);
                }
            }

            // A failed or cancelled transfer leaves transferComplete false, so only a finished
            // image moves on to finalization.
            if (transferComplete)
            {
                _reprogram.Fire(Trigger.ReprogramDataTransferred);
            }
        }

        /// <summary>
        /// Reads the HEX file to determine record size, base address and application data.
        /// </summary>
        private bool InitReprogramming()
        {
            // Bounds applied only when the file's record size needs rounding.
            uint minRecordSize = 16;
            uint maxRecordSize = 248;
            uint fileLength = 0;
            bool result = true;

            // The first pass reads the record size and image length; the second pass needs that
            // length to read the data and base address.
            if (HexFileProcessor.GetProgrammingFileLength(_fileStreamReader, out _maxRecordSize, out fileLength))
            {
                // StreamReader reads ahead into its own buffer, so both the stream position and
                // that buffer must be reset before the file can be read again from the start.
                _stream.Position = 0;
                _fileStreamReader.DiscardBufferedData();

                // The data pass's result becomes the return value, but the record size is still
                // rounded either way.
                result = HexFileProcessor.GetProgrammingFileData(_fileStreamReader, out _baseAddress, fileLength, out _applicationData);

                _stream.Position = 0;
                _fileStreamReader.DiscardBufferedData();

                // Record size must be a multiple of 4
                if ((_maxRecordSize & 3u) > 0)
                {
                    // Clearing the low two bits rounds down, then the clamp keeps the size between
                    // 16 and 248: 250 becomes 248, 10 becomes 8 and then 16, and 254 becomes 252
                    // and then 248. A size already divisible by 4 skips this and is used as read.
                    _maxRecordSize &= ~3u;
                    _maxRecordSize = Math.Max(_maxRecordSize, minRecordSize);
                    _maxRecordSize = Math.Min(_maxRecordSize, maxRecordSize);
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Fills the chunk from _nextAddress; ref is needed because the last chunk replaces the
        /// caller's buffer with a shorter array. For a 1000-byte image with 248-byte records,
        /// offset 992 leaves 8 bytes, so an 8-byte array is sent.
        /// </summary>
        private void PrepPayload(ref byte[] dataChunk)
        {
            long remaining = 0;

            if (_nextAddress + _maxRecordSize <= _applicationData.Length)
            {
                Array.Copy(_applicationData, Convert.ToInt32(_nextAddress), dataChunk, 0, Convert.ToInt32(_maxRecordSize));
            }
            else
            {
                remaining = _applicationData.Length - _nextAddress;
                dataChunk = new byte[remaining];
                Array.Copy(_applicationData, Convert.ToInt32(_nextAddress), dataChunk, 0, Convert.ToInt32(remaining));
            }
        }

        private void OnReprogramFinalizationRequested()
        {
            _logger.Debug("OnReprogramFinalizationRequested");
            // Reports 100 on entry, since all data has been accepted by now.
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, 100));

            if (Send(ReprogrammingPacketFactory.GetProgrammingDonePacket(_targetDevice.Address), _programmingDataTimeout))
            {
                // SUCCESS must be set before firing, because OnDisconnectRequested runs from this
                // Fire and uses it to choose Disconnected over Failed.
                _reprogrammingStatus = ReprogramStatusCode.SUCCESS;
                _reprogram.Fire(Trigger.Reprogrammed);
            }
            else if (_reprogrammingStatus == ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT)
            {
                _logger.Error("Reprogrammer timed out while trying to confirm that the device was reprogrammed successfully");
                _reprogrammingStatus = ReprogramStatusCode.FAILED_DUE_TO_TIMEOUT_ON_REPROGRAM_FINALIZATION;
                _reprogram.Fire(Trigger.Failed);
            }
            else if (_reprogrammingStatus != ReprogramStatusCode.CANCELLATION_REQUESTED_BY_USER)
            {
                if (Enum.IsDefined(typeof(ProgramDoneResultCode), (int)_reprogramDoneResult))
                {
                    _logger.ErrorFormat("Reprogram finalization failed with result code {0}", _reprogramDoneResult);
                }
                else
                {
                    _logger.ErrorFormat("Reprogram finalization failed with unknown result code {0}", _reprogramDoneResult.ToString());
                }
                _reprogrammingStatus = ReprogramStatusCode.FAILED_ON_REPROGRAM_FINALIZATION;
                _reprogram.Fire(Trigger.Failed);
            }
        }

        private void OnDisconnectRequested()
        {
            _logger.Debug("OnDisconnectRequested");
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, (short)Math.Min(_reprogrammingProgress, 100L)));

            _receiveResponseEvent.Reset();

            // Calls the connection directly rather than Send, so the disconnect gets one attempt
            // and no response wait; only whether the connection accepted the packet counts.
            if (_targetDevice.Send(ReprogrammingPacketFactory.GetDisconnectPacket(_targetDevice.Address)))
            {
                // A run that failed in an earlier stage also arrives here, and it ends in Failed
                // even when the disconnect goes out.
                if (_reprogrammingStatus == ReprogramStatusCode.SUCCESS)
                {
                    _reprogram.Fire(Trigger.Disconnected);
                }
                else
                {
                    _reprogram.Fire(Trigger.Failed);
                }
            }
            else
            {
                _logger.Error("Reprogrammer failed to disconnect");
                _reprogram.Fire(Trigger.Failed);
            }
        }

        private void OnSucceeded()
        {
            _logger.Debug("OnSucceeded");
            // The event carries the final status before the reset below changes it back to OK.
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, (short)Math.Min(_reprogrammingProgress, 100L)));
            ResetReprogrammingVariables();
        }

        private void OnFailure()
        {
            _logger.Debug("OnFailure");
            // Listeners see the specific failure code here; after the reset the status reads OK,
            // ready for the next start.
            ReprogramStatusUpdate?.Invoke(this, new ReprogramEventArgs(_reprogrammingStatus, _reprogram.State, (short)Math.Min(_reprogrammingProgress, 100L)));
            ResetReprogrammingVariables();
        }

        private void ResetReprogrammingVariables()
        {
            // Clears per-run data and unsubscribes from the device so packets after the run are
            // not handled; the machine itself stays in its end state for GetState.
            _reprogrammingStatus = ReprogramStatusCode.OK;
            _maxRecordSize = 0;
            _baseAddress = 0;
            _nextAddress = 0;
            _applicationData = null;
            _reprogrammingProgress = 0;

            if (_targetDevice != null)
            {
                _targetDevice.PacketReceived -= _targetDevice_PacketReceived;
            }
        }

        /// <summary>
        /// Failed is permitted from every working state, while the handlers fire the other triggers
        /// only after their stage succeeds.
        /// </summary>
        private enum Trigger
        {
            Failed,
            ReprogramRequested,
            Connected,
            Rebooted,
            SectorErased,
            ReprogramDataTransferred,
            Reprogrammed,
            Disconnected,
        }
    }
}
