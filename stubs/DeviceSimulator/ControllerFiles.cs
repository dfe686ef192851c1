// Stand-in for an embedded controller (none on these machines): the controller's file system, kept in a folder of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// Answers the file requests (0x14 operations, 0x18 read, 0x16 write) on the files of one folder, in the byte layouts
    /// of the 006 formatters and parsers. One file is open at a time; a file opened for writing is collected in memory and
    /// lands in the folder when closed. A listing longer than <see cref="MaxListingLength"/> bytes is split over several
    /// replies, all but the last carrying FileListingNotComplete; the next listing request continues it.
    /// </summary>
    internal class ControllerFiles
    {
        /// <summary>
        /// Most file bytes in one read reply (the host's own chunk size).
        /// </summary>
        public const int MaxChunk = 1700;

        /// <summary>
        /// Most bytes of one listing reply.
        /// </summary>
        public const int MaxListingLength = 512;

        public const int MaxNameLength = 64;

        private const uint SequentialOffset = 0xFFFFFFFF;

        /// <summary>
        /// The operation byte of a 0x14 request, as 006 FileOperation numbers it.
        /// </summary>
        private const byte OperationList = 0;
        private const byte OperationOpenRead = 1;
        private const byte OperationOpenWrite = 2;
        private const byte OperationClose = 3;
        private const byte OperationRemove = 4;
        private const byte OperationFormatNand = 5;

        /// <summary>
        /// Operation, index and seven 0xFF bytes precede the name of an open or remove request.
        /// </summary>
        private const int NameOffset = 9;

        private readonly Action<string> _event;
        private string _openName;
        private byte[] _readData;
        private int _readPosition;
        private MemoryStream _writeData;
        private List<byte[]> _listing;

        public ControllerFiles(string folder, Action<string> fileEvent)
        {
            Folder = folder;
            _event = fileEvent;
            Directory.CreateDirectory(folder);
        }

        public string Folder { get; }

        /// <summary>
        /// Answers a 0x14 request with the 0x15 payload.
        /// </summary>
        public byte[] Operation(ArraySegment<byte> request)
        {
            if (request.Count < 1)
            {
                return Result(FileResult.OperationNotSupported);
            }

            switch (request.Array[request.Offset])
            {
                case OperationList:
                    return List();
                case OperationOpenRead:
                    return OpenRead(ReadName(request));
                case OperationOpenWrite:
                    return OpenWrite(ReadName(request));
                case OperationClose:
                    return Close();
                case OperationRemove:
                    return Remove(ReadName(request));
                case OperationFormatNand:
                    return Format();
                default:
                    return Result(FileResult.OperationNotSupported);
            }
        }

        /// <summary>
        /// Answers a 0x18 request <c>[0][offset u32][length u32]</c> with the 0x19 payload <c>[result][data]</c>; empty data
        /// at the end of the file.
        /// </summary>
        public byte[] Read(ArraySegment<byte> request)
        {
            if (_readData == null)
            {
                return Result(FileResult.FileNotOpen);
            }
            if (request.Count < 9)
            {
                return Result(FileResult.DiskError);
            }
            uint offset = BitConverter.ToUInt32(request.Array, request.Offset + 1);
            uint length = BitConverter.ToUInt32(request.Array, request.Offset + 5);
            if (offset != SequentialOffset)
            {
                _readPosition = (int)Math.Min(offset, (uint)_readData.Length);
            }
            int count = (int)Math.Min(Math.Min(length, (uint)MaxChunk), (uint)(_readData.Length - _readPosition));
            var reply = new byte[1 + count];
            Array.Copy(_readData, _readPosition, reply, 1, count);
            _readPosition += count;
            return reply;
        }

        /// <summary>
        /// Answers a 0x16 request <c>[0][offset u32][data]</c> with the 0x17 payload <c>[result]</c>.
        /// </summary>
        public byte[] Write(ArraySegment<byte> request)
        {
            if (_writeData == null)
            {
                return Result(FileResult.FileNotOpen);
            }
            if (request.Count < 5)
            {
                return Result(FileResult.DiskError);
            }
            uint offset = BitConverter.ToUInt32(request.Array, request.Offset + 1);
            if (offset != SequentialOffset)
            {
                _writeData.Position = offset;
            }
            _writeData.Write(request.Array, request.Offset + 5, request.Count - 5);
            return Result(FileResult.Success);
        }

        private byte[] OpenRead(string name)
        {
            var check = CheckName(name);
            if (check != FileResult.Success)
            {
                return Result(check);
            }
            var path = Path.Combine(Folder, name);
            if (!File.Exists(path))
            {
                return Result(FileResult.FileNotFound);
            }
            CloseOpenFile();
            _readData = File.ReadAllBytes(path);
            _readPosition = 0;
            _openName = name;
            return Result(FileResult.Success);
        }

        private byte[] OpenWrite(string name)
        {
            var check = CheckName(name);
            if (check != FileResult.Success)
            {
                return Result(check);
            }
            CloseOpenFile();
            _writeData = new MemoryStream();
            _openName = name;
            return Result(FileResult.Success);
        }

        private byte[] Close()
        {
            if (_openName == null)
            {
                return Result(FileResult.FileNotOpen);
            }
            return Result(CloseOpenFile());
        }

        /// <summary>
        /// Ends the open file; a file written is stored through a temporary file moved over the target.
        /// </summary>
        private FileResult CloseOpenFile()
        {
            var result = FileResult.Success;
            if (_writeData != null)
            {
                var path = Path.Combine(Folder, _openName);
                var temp = path + ".tmp";
                try
                {
                    File.WriteAllBytes(temp, _writeData.ToArray());
                    File.Move(temp, path, true);
                    _event($"File {_openName} written ({_writeData.Length} bytes)");
                }
                catch (IOException)
                {
                    result = FileResult.TempFileMoveFailure;
                }
            }
            _openName = null;
            _readData = null;
            _writeData = null;
            return result;
        }

        private byte[] Remove(string name)
        {
            var check = CheckName(name);
            if (check != FileResult.Success)
            {
                return Result(check);
            }
            var path = Path.Combine(Folder, name);
            if (!File.Exists(path))
            {
                return Result(FileResult.FileNotFound);
            }
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
                return Result(FileResult.DiskError);
            }
            _event($"File {name} removed");
            return Result(FileResult.Success);
        }

        private byte[] Format()
        {
            _openName = null;
            _readData = null;
            _writeData = null;
            _listing = null;
            foreach (var file in Directory.GetFiles(Folder))
            {
                File.Delete(file);
            }
            _event("NAND formatted");
            return Result(FileResult.Success);
        }

        /// <summary>
        /// <c>[result][0][FF x7]</c>, then per file <c>name\0 size u32 date u16 time u16</c> (FAT date and time).
        /// </summary>
        private byte[] List()
        {
            if (_listing == null)
            {
                _listing = new DirectoryInfo(Folder).GetFiles()
                    .Where(f => !f.Name.EndsWith(".tmp"))
                    .OrderBy(f => f.Name, StringComparer.Ordinal)
                    .Select(Entry)
                    .ToList();
            }

            var reply = new MemoryStream();
            reply.WriteByte(0);
            reply.Write(new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 0, 8);
            int taken = 0;
            while (taken < _listing.Count && (taken == 0 || reply.Length + _listing[taken].Length <= MaxListingLength))
            {
                reply.Write(_listing[taken], 0, _listing[taken].Length);
                taken++;
            }
            _listing.RemoveRange(0, taken);

            var bytes = reply.ToArray();
            if (_listing.Count > 0)
            {
                bytes[0] = (byte)FileResult.FileListingNotComplete;
            }
            else
            {
                bytes[0] = (byte)FileResult.Success;
                _listing = null;
            }
            return bytes;
        }

        private static byte[] Entry(FileInfo file)
        {
            var name = Encoding.UTF8.GetBytes(file.Name);
            var time = file.LastWriteTime;
            ushort fatDate = 0;
            ushort fatTime = 0;
            if (time.Year >= 1980)
            {
                fatDate = (ushort)(((time.Year - 1980) << 9) | (time.Month << 5) | time.Day);
                fatTime = (ushort)((time.Hour << 11) | (time.Minute << 5) | (time.Second / 2));
            }
            var entry = new byte[name.Length + 9];
            Array.Copy(name, entry, name.Length);
            Array.Copy(BitConverter.GetBytes((uint)file.Length), 0, entry, name.Length + 1, 4);
            Array.Copy(BitConverter.GetBytes(fatDate), 0, entry, name.Length + 5, 2);
            Array.Copy(BitConverter.GetBytes(fatTime), 0, entry, name.Length + 7, 2);
            return entry;
        }

        /// <summary>
        /// The UTF-8 name after the nine leading bytes, up to its terminating zero.
        /// </summary>
        private static string ReadName(ArraySegment<byte> request)
        {
            if (request.Count <= NameOffset)
            {
                return string.Empty;
            }
            int start = request.Offset + NameOffset;
            int end = Array.IndexOf(request.Array, (byte)0, start, request.Offset + request.Count - start);
            if (end < 0)
            {
                end = request.Offset + request.Count;
            }
            return Encoding.UTF8.GetString(request.Array, start, end - start);
        }

        /// <summary>
        /// A name is one entry of the folder: no path, no separators.
        /// </summary>
        private static FileResult CheckName(string name)
        {
            if (Encoding.UTF8.GetByteCount(name) > MaxNameLength)
            {
                return FileResult.FileNameTooLong;
            }
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                return FileResult.FileNotFound;
            }
            return FileResult.Success;
        }

        private static byte[] Result(FileResult code)
        {
            return new[] { (byte)code };
        }
    }

    /// <summary>
    /// The result byte of a file reply, as 006 FileOperationResultCode numbers it.
    /// </summary>
    internal enum FileResult : byte
    {
        Success = 0x00,
        DiskError = 0x01,
        FileNameTooLong = 0x02,
        FileNotFound = 0x03,
        InvalidIndex = 0x04,
        IndexInUse = 0x05,
        OperationNotSupported = 0x06,
        FileListingNotComplete = 0x07,
        TempFileMoveFailure = 0x08,
        FileNotOpen = 0x09,
    }
}
