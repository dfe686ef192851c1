// Stand-in for an embedded controller (none on these machines): one simulated controller and what it answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RenviRio.Parameters;
using RenviRio.Protocol;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// One simulated controller: a master on its own link (address 0), or an RS-485 slave behind a master (its own
    /// address). It answers device information, parameters, files and reprogramming, each reply from its own address, and
    /// reports each event it handles (a parameter set, a file written or removed, a reprogram finished) as a DebugMessage
    /// (0x25) carrying one UTF-8 line.
    /// </summary>
    public class SimulatedController
    {
        /// <summary>
        /// Size of the pages the program memory is kept in.
        /// </summary>
        private const int ProgramPageSize = 4096;

        /// <summary>
        /// Highest flash sector an erase accepts.
        /// </summary>
        private const byte MaxSector = 11;

        /// <summary>
        /// Result bytes of the reprogramming replies, as 002 numbers them (ConnectResultCode, EraseSectorResultCode,
        /// ProgramDataResultCode, ProgramDoneResultCode); 0 is success.
        /// </summary>
        private const byte ConnectKeyValidationFailed = 1;
        private const byte ConnectNotVerified = 2;
        private const byte EraseInvalidSector = 8;
        private const byte EraseNotConnected = 9;
        private const byte ProgramDataFlashBusy = 1;
        private const byte ProgramDataInvalidFormat = 9;
        private const byte ProgramDataNotConnected = 10;
        private const byte ProgramDoneNotConnected = 3;

        private readonly object _lock = new object();
        private readonly List<SimulatedController> _slaves = new List<SimulatedController>();
        private readonly SortedDictionary<uint, byte[]> _program = new SortedDictionary<uint, byte[]>();
        private readonly TextWriter _log;
        private SimulatedParameters _parameters;
        private ControllerFiles _files;
        private bool _bootloaderConnected;
        private long _bytesProgrammed;

        internal SimulatedController(string name, string serialNumber, byte address, uint partNumber, HardwarePlatForm platform,
            HardwareAccssories accessories, TextWriter log)
        {
            Name = name;
            SerialNumber = serialNumber;
            Address = address;
            PartNumber = partNumber;
            Platform = platform;
            Accessories = accessories;
            _log = log;
        }

        public string Name { get; }

        public string SerialNumber { get; }

        /// <summary>
        /// 0 for a master; a slave's RS-485 address.
        /// </summary>
        public byte Address { get; }

        public uint PartNumber { get; }

        public HardwarePlatForm Platform { get; }

        public HardwareRevision Revision => HardwareRevision.C;

        public HardwareAccssories Accessories { get; }

        public SoftwareVersion ApplicationVersion => new SoftwareVersion { Major = 2, Minor = 1, Patch = 7, Build = 42, Branch = "master" };

        public SoftwareVersion PfwVersion => new SoftwareVersion { Major = 1, Minor = 4, Patch = 0, Build = 12, Branch = "master" };

        public SoftwareVersion BootloaderVersion => new SoftwareVersion { Major = 1, Minor = 2, Patch = 0, Build = 3 };

        /// <summary>
        /// The master a slave answers behind; null for a master.
        /// </summary>
        public SimulatedController Master { get; private set; }

        public IReadOnlyList<SimulatedController> Slaves => _slaves;

        /// <summary>
        /// The folder holding this controller's files.
        /// </summary>
        public string FilesFolder => _files.Folder;

        /// <summary>
        /// Number of parameters this controller knows.
        /// </summary>
        public int ParameterCount => _parameters.Count;

        /// <summary>
        /// How many of the next program-data requests are refused (FlashBusy) without being written.
        /// </summary>
        public int ProgramDataNaks { get; set; }

        /// <summary>
        /// While true the controller answers nothing, as one that has stopped responding; its link stays open.
        /// </summary>
        public bool Silent { get; set; }

        /// <summary>
        /// Sends a packet to every host on this controller's link (set by the link for a master).
        /// </summary>
        internal Action<Packet> EventSink { get; set; }

        /// <summary>
        /// The value of a parameter as last written, or null for an id this controller does not know.
        /// </summary>
        public byte[] GetParameterValue(ushort id)
        {
            lock (_lock)
            {
                return _parameters.Get(id);
            }
        }

        /// <summary>
        /// The controller changes a value itself, as a live reading does (read-only ones too); false for an id this
        /// controller does not know.
        /// </summary>
        public bool ChangeParameterValue(ushort id, byte[] value)
        {
            lock (_lock)
            {
                return _parameters.Change(id, value);
            }
        }

        /// <summary>
        /// Reads the program memory; bytes never programmed since the last erase read 0xFF.
        /// </summary>
        public byte[] ReadProgram(uint address, int length)
        {
            lock (_lock)
            {
                var result = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    uint at = address + (uint)i;
                    result[i] = _program.TryGetValue(at - at % ProgramPageSize, out var page) ? page[at % ProgramPageSize] : (byte)0xFF;
                }
                return result;
            }
        }

        internal void AddSlave(SimulatedController slave)
        {
            slave.Master = this;
            _slaves.Add(slave);
        }

        internal void Configure(ApplicationConfiguration config, uint? controllerIndex, string filesFolder)
        {
            _parameters = new SimulatedParameters(config, controllerIndex);
            _files = new ControllerFiles(Path.Combine(filesFolder, SerialNumber), Event);
        }

        /// <summary>
        /// Takes a request arriving on this master's link: the master answers address 0 (and its slaves too for a device
        /// information request asking to poll slaves), a slave answers its own address, no one answers any other address.
        /// </summary>
        internal void Dispatch(Packet request, Action<Packet> reply)
        {
            if (request.SourceAddress == Address)
            {
                Handle(request, reply);
                var payload = request.GetPayload();
                if (request.Type == PacketType.DeviceInfoRequest && payload.Count > 0 && payload.Array[payload.Offset] == 1)
                {
                    foreach (var slave in _slaves)
                    {
                        slave.Handle(request, reply);
                    }
                }
            }
            else
            {
                _slaves.FirstOrDefault(s => s.Address == request.SourceAddress)?.Handle(request, reply);
            }
        }

        private void Handle(Packet request, Action<Packet> reply)
        {
            if (Silent)
            {
                return;
            }
            var payload = request.GetPayload();
            lock (_lock)
            {
                switch (request.Type)
                {
                    case PacketType.DeviceInfoRequest:
                        Reply(reply, PacketType.DeviceInfoResponse, DeviceInfo());
                        break;
                    case PacketType.DeviceInfoVerboseRequest:
                        Reply(reply, PacketType.DeviceInfoVerboseResponse, DeviceInfoVerbose());
                        break;
                    case PacketType.ReadParameter:
                        foreach (var part in _parameters.Read(payload))
                        {
                            Reply(reply, PacketType.ReadParameterResult, part);
                        }
                        break;
                    case PacketType.SetParameter:
                        Reply(reply, PacketType.SetParameterResult, _parameters.Set(payload, Event));
                        break;
                    case PacketType.FileOperation:
                        Reply(reply, PacketType.FileOperationResponse, _files.Operation(payload));
                        break;
                    case PacketType.FileRead:
                        Reply(reply, PacketType.FileReadResponse, _files.Read(payload));
                        break;
                    case PacketType.FileWrite:
                        Reply(reply, PacketType.FileWriteResponse, _files.Write(payload));
                        break;
                    case PacketType.Connect:
                        _bootloaderConnected = payload.Count == DeviceConstants.ConnectKey.Length && payload.SequenceEqual(DeviceConstants.ConnectKey);
                        _bytesProgrammed = 0;
                        Reply(reply, PacketType.ConnectResponse, new[] { _bootloaderConnected ? (byte)0 : ConnectKeyValidationFailed });
                        break;
                    case PacketType.RebootRequest:
                        // Reboots into the bootloader, which keeps the session; the reboot is answered as a connect.
                        Reply(reply, PacketType.ConnectResponse, new[] { _bootloaderConnected ? (byte)0 : ConnectNotVerified });
                        break;
                    case PacketType.SectorEraseRequest:
                        Reply(reply, PacketType.SectorEraseResponse, new[] { Erase(payload) });
                        break;
                    case PacketType.ProgramDataRequest:
                        Reply(reply, PacketType.ProgramDataResponse, new[] { Program(payload) });
                        break;
                    case PacketType.ProgramDone:
                        Reply(reply, PacketType.ProgramDoneResponse, new[] { _bootloaderConnected ? (byte)0 : ProgramDoneNotConnected });
                        if (_bootloaderConnected)
                        {
                            Event($"Reprogram finished ({_bytesProgrammed} bytes programmed)");
                        }
                        break;
                    case PacketType.Disconnect:
                        _bootloaderConnected = false;
                        break;
                    default:
                        _log?.WriteLine($"[{Name}] ignores packet type 0x{(byte)request.Type:X2}");
                        break;
                }
            }
        }

        /// <summary>
        /// The sector list must name flash sectors; the application image kept here is cleared whatever sectors are named,
        /// as this memory has no sector map.
        /// </summary>
        private byte Erase(ArraySegment<byte> sectors)
        {
            if (!_bootloaderConnected)
            {
                return EraseNotConnected;
            }
            if (sectors.Any(s => s > MaxSector))
            {
                return EraseInvalidSector;
            }
            _program.Clear();
            _bytesProgrammed = 0;
            return 0;
        }

        /// <summary>
        /// Payload: address u32, then the data to keep at that address.
        /// </summary>
        private byte Program(ArraySegment<byte> payload)
        {
            if (!_bootloaderConnected)
            {
                return ProgramDataNotConnected;
            }
            if (payload.Count < 4)
            {
                return ProgramDataInvalidFormat;
            }
            if (ProgramDataNaks > 0)
            {
                ProgramDataNaks--;
                return ProgramDataFlashBusy;
            }
            uint address = BitConverter.ToUInt32(payload.Array, payload.Offset);
            for (int i = 4; i < payload.Count; i++)
            {
                uint at = address + (uint)(i - 4);
                uint pageAddress = at - at % ProgramPageSize;
                if (!_program.TryGetValue(pageAddress, out var page))
                {
                    page = Enumerable.Repeat((byte)0xFF, ProgramPageSize).ToArray();
                    _program[pageAddress] = page;
                }
                page[at % ProgramPageSize] = payload.Array[payload.Offset + i];
            }
            _bytesProgrammed += payload.Count - 4;
            return 0;
        }

        /// <summary>
        /// The 64-byte device information (0x07): part number, version (patch u16, minor, major), serial (32), hardware
        /// revision, name (16), hardware platform.
        /// </summary>
        private byte[] DeviceInfo()
        {
            var payload = new byte[DeviceInfoUnpacker.RevisionCLength];
            var version = ApplicationVersion;
            Put(payload, DeviceInfoUnpacker.SoftwarePartNumberOffset, BitConverter.GetBytes(PartNumber));
            Put(payload, DeviceInfoUnpacker.SoftwareVersionOffset, BitConverter.GetBytes(version.Patch));
            payload[DeviceInfoUnpacker.SoftwareVersionOffset + 2] = (byte)version.Minor;
            payload[DeviceInfoUnpacker.SoftwareVersionOffset + 3] = (byte)version.Major;
            PutText(payload, DeviceInfoUnpacker.SerialNumberOffset, DeviceInfoUnpacker.SerialNumberLength, SerialNumber);
            Put(payload, DeviceInfoUnpacker.HardwareRevisionOffset, BitConverter.GetBytes((uint)Revision));
            PutText(payload, DeviceInfoUnpacker.DeviceNameOffset, DeviceInfoUnpacker.DeviceNameLength, Name);
            Put(payload, DeviceInfoUnpacker.PlatformIdOffset, BitConverter.GetBytes((uint)Platform));
            return payload;
        }

        /// <summary>
        /// The 157-byte verbose device information (0x31), with the same identity as <see cref="DeviceInfo"/>.
        /// </summary>
        private byte[] DeviceInfoVerbose()
        {
            var payload = new byte[DeviceInfoVerboseParser.PayLoadSize];
            Put(payload, DeviceInfoVerboseParser.PartNumberOffset, BitConverter.GetBytes(PartNumber));
            Put(payload, DeviceInfoVerboseParser.ApplicationSoftwareVersionOffset, VersionBytes(ApplicationVersion));
            PutText(payload, DeviceInfoVerboseParser.BranchNameOffset, 16, ApplicationVersion.Branch);
            Put(payload, DeviceInfoVerboseParser.PfwSoftwareVersionOffset, VersionBytes(PfwVersion));
            PutText(payload, DeviceInfoVerboseParser.PfwBranchNameOffset, 16, PfwVersion.Branch);
            PutText(payload, DeviceInfoVerboseParser.DeviceNameOffset, 16, Name);
            Put(payload, DeviceInfoVerboseParser.ActiveErrorsOffset, BitConverter.GetBytes((uint)ErrorSource.NoError));
            Put(payload, DeviceInfoVerboseParser.LastErrorCodeOffset, BitConverter.GetBytes((uint)LastError.None));
            PutText(payload, DeviceInfoVerboseParser.SerialNumberOffset, 32, SerialNumber);
            Put(payload, DeviceInfoVerboseParser.BootloaderVersionOffset, VersionBytes(BootloaderVersion));
            Put(payload, DeviceInfoVerboseParser.HardwarePlatformOffset, BitConverter.GetBytes((uint)Platform));
            payload[DeviceInfoVerboseParser.HardwareRevisionOffset] = (byte)Revision;
            Put(payload, DeviceInfoVerboseParser.HardwareAccessoriesOffset, BitConverter.GetBytes((uint)Accessories).Take(3).ToArray());
            payload[DeviceInfoVerboseParser.CommunicationModulesCountOffset] = 1;
            Put(payload, DeviceInfoVerboseParser.CommunicationModule1VersionOffset, VersionBytes(new SoftwareVersion { Major = 1, Minor = 0, Patch = 2 }));
            return payload;
        }

        /// <summary>
        /// Reports an event: a log line, and a DebugMessage to the hosts on the link.
        /// </summary>
        private void Event(string text)
        {
            _log?.WriteLine($"[{Name}] {text}");
            var line = Encoding.UTF8.GetBytes($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n");
            var sink = (Master ?? this).EventSink;
            sink?.Invoke(SimulatorPackets.Build(PacketType.DebugMessage, Address, line));
        }

        private void Reply(Action<Packet> reply, PacketType type, byte[] payload)
        {
            reply(SimulatorPackets.Build(type, Address, payload));
        }

        /// <summary>
        /// An 8-byte version: build, patch, minor, major as u16 each.
        /// </summary>
        private static byte[] VersionBytes(SoftwareVersion version)
        {
            return BitConverter.GetBytes(version.Build)
                .Concat(BitConverter.GetBytes(version.Patch))
                .Concat(BitConverter.GetBytes(version.Minor))
                .Concat(BitConverter.GetBytes(version.Major))
                .ToArray();
        }

        private static void Put(byte[] payload, int offset, byte[] bytes)
        {
            Array.Copy(bytes, 0, payload, offset, bytes.Length);
        }

        /// <summary>
        /// UTF-8 text in a fixed field, NUL-padded (a text filling the field has no terminator).
        /// </summary>
        private static void PutText(byte[] payload, int offset, int length, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            Array.Copy(bytes, 0, payload, offset, Math.Min(bytes.Length, length));
        }
    }
}
