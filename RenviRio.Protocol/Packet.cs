using System;
using System.Linq;

namespace RenviRio.Protocol
{
    /// <summary>
    ///     Represents the layout of the packet structure.
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// The header is two id bytes, the type byte, the address byte and a 2-byte payload length.
        /// </summary>
        public const UInt16 HeaderSize = 6;

        public const UInt16 CrcLength = 4;

        /// <summary>
        /// The minimum packet length is defined as:
        /// <list type="Bullet">
        /// <item>Packet Identifier: 2 bytes</item>
        /// <item>Packet Type: 1 byte</item>
        /// <item>Slave Device Address: 1 byte</item>
        /// <item>Payload Length: 2 bytes</item>
        /// <item>0 bytes of payload</item>
        /// <item>Crc: 4 bytes</item>
        /// </list>
        /// </summary>
        public const UInt16 MinimumLength = HeaderSize + CrcLength;

        public const Int32 MaxPayloadLength = 2048;

        /// <summary>
        /// The maximum payload plus the header plus the CRC: 2048 + 6 + 4 = 2058.
        /// </summary>
        public const Int32 MaxPacketLength = 2058;

        /// <summary>
        /// Gets the packet identifier value that should be in the packet's 
        /// <see cref="PacketId0"/> property.
        /// </summary>
        public const Int32 PacketId0Value = 0x43;
        public const Int32 PacketId1Value = 0x50;

        public const Int32 PacketId0Offset = 0;
        public const Int32 PacketId1Offset = 1;

        public const Int32 PacketTypeOffset = 2;

        public const Int32 SlaveAddressOffset = 3;

        public const Int32 PayloadSizeOffset = 4;
        public const Int32 PayloadSizeLength = 2;

        public const Int32 PayloadOffset = 6;

        /// <summary>
        /// The count of bytes written or received so far. Length, completeness and CRC checks are
        /// all derived from it.
        /// </summary>
        protected Int32 currentIndex;
        protected Byte[] Data;

        public Packet(PacketType packetType)
        {
            Data = new Byte[MaxPacketLength];
            Type = packetType;
            currentIndex = 0;
        }

        public Packet(PacketType packetType, Int32 bufferSize)
        {
            Data = new Byte[bufferSize];
            Type = packetType;
            currentIndex = 0;
        }

        /// <summary>
        ///     Gets the size of this <see cref="Packet" />'s payload.
        /// </summary>
        /// <value>
        ///     The size of the packet payload.
        /// </value>
        public UInt16 PayloadSize
        {
            get
            {
                // The length field is trusted only once the whole header has arrived.
                if (currentIndex >= HeaderSize)
                    return BitConverter.ToUInt16(Data, PayloadSizeOffset);
                return 0;
            }
        }

        public Boolean IsComplete
        {
            get
            {
                if (currentIndex < MinimumLength)
                    return false;
                // A complete packet holds 10 bytes plus the payload. A payload of 5 needs 15
                // bytes.
                Int32 length = MinimumLength + PayloadSize;
                return currentIndex >= length;
            }
        }

        public UInt32 Crc
        {
            get
            {
                // The CRC sits immediately after the payload, read in little-endian order.
                if (IsComplete)
                    return BitConverter.ToUInt32(Data, PayloadOffset + PayloadSize);
                return 0;
            }
        }


        public UInt32 CalculatedCrc => PacketCrc.CalculatePacketCrc(this);

        public Boolean VerifyPacketCrc()
        {
            return PacketCrc.CheckCrc(this);
        }

        /// <summary>
        ///     Gets or sets the first byte of the packet identifier (C).
        /// </summary>
        /// <value>
        ///     The C.
        /// </value>
        public Byte PacketId0
        {
            get { return Data[PacketId0Offset]; }
            set { Data[PacketId0Offset] = value; }
        }

        /// <summary>
        ///     Gets or sets the second byte of the packet identifier (P).
        /// </summary>
        public Byte PacketId1
        {
            get { return Data[PacketId1Offset]; }
            set { Data[PacketId1Offset] = value; }
        }

        /// <summary>
        ///     Gets the packet type.
        /// </summary>
        public PacketType Type
        {
            get { return (PacketType) Data[PacketTypeOffset]; }
            protected set { Data[PacketTypeOffset] = (Byte) value; }
        }

        /// <summary>
        /// Read only accessor for the source's address
        /// </summary>
        public Byte SourceAddress => Data[SlaveAddressOffset];

        public Int32 RemainingSpace => Data.Length - currentIndex;

        /// <summary>
        /// Checks the most recently received byte during byte-by-byte reception, and on a mismatch
        /// restarts collection from zero. Call it after every single appended byte, because it
        /// inspects only the last one.
        /// </summary>
        public Boolean ValidateAndReset()
        {
            if (IsComplete || (currentIndex == 0))
                return true;
            Boolean valid = true;
            Int32 i = currentIndex - 1;
            Byte current = Data[i];
            switch (i)
            {
                case PacketId0Offset:
                    valid = (current == PacketId0Value);
                    break;
                case PacketId1Offset:
                    valid = (current == PacketId1Value);
                    break;
                case PacketTypeOffset:
                case SlaveAddressOffset:
                case PayloadSizeOffset:
                    // can't do anything here
                    break;
                // Runs once the second length byte arrives, and rejects lengths above 2048 before
                // any payload is buffered.
                case PayloadSizeOffset + PayloadSizeLength - 1:
                    valid = BitConverter.ToUInt16(Data, PayloadSizeOffset) <= MaxPayloadLength;
                    break;
            }

            if (!valid)
                currentIndex = 0;
            return valid;
        }

        public ArraySegment<Byte> GetCompletePortion()
        {
            return new ArraySegment<Byte>(Data, 0, currentIndex);
        }

        /// <summary>
        ///     Gets all the complete packet bytes collected in the packet so far.  If the packet hasn't been
        ///     completely collected yet, this method will still give back all bytes received so far.
        /// </summary>
        /// <returns>The entire packet.</returns>
        public Byte[] GetAllPacketBytes()
        {
            return GetCompletePortion().ToArray();
        }

        public ArraySegment<Byte> GetPayload()
        {
            // The payload count excludes both the header and the CRC. It is valid only after the
            // CRC has been received or appended. Before that the count can be negative, and the
            // ArraySegment throws.
            return new ArraySegment<Byte>(Data, PayloadOffset, currentIndex - PayloadOffset - CrcLength);
        }

        public Byte[] GetAllPayloadBytes()
        {
            return GetPayload().ToArray();
        }

        /// <summary>
        ///     Adds the specified data to the current location in the packet's buffer.
        /// </summary>
        /// <param name="data">The data to copy into the buffer.</param>
        public void Append(Byte data)
        {
            // Bytes beyond the buffer are silently dropped.
            if (currentIndex < Data.Length)
                Data[currentIndex++] = data;
        }

        /// <summary>
        ///     Appends the specified byte array to the packet's buffer.
        /// </summary>
        /// <param name="dataBytes">The data to append.</param>
        public void Append(Byte[] dataBytes)
        {
            if (dataBytes == null)
                return;
            // An array that does not fit as a whole is dropped entirely, and the index does not
            // move.
            if (currentIndex + dataBytes.Length <= Data.Length)
            {
                Array.ConstrainedCopy(dataBytes, 0, Data, currentIndex, dataBytes.Length);
                currentIndex += dataBytes.Length;
            }
        }

        /// <summary>
        /// Used to append the CRC. It does nothing unless 4 bytes remain in the buffer.
        /// </summary>
        public void Append(UInt32 value)
        {
            Int32 crcStart = Data.Length - sizeof(UInt32);
            if (currentIndex <= crcStart)
            {
                var dataBytes = BitConverter.GetBytes(value);
                Array.ConstrainedCopy(dataBytes, 0, Data, currentIndex, dataBytes.Length);
                currentIndex += dataBytes.Length;
            }
        }

        /// <summary>
        ///     Initializes the packet header with the type that was set in the constructor.
        /// </summary>
        public void InitializeHeader()
        {
            if (currentIndex >= HeaderSize)
                throw new InvalidOperationException("Already initialized");
            Data[PacketId0Offset] = PacketId0Value;
            Data[PacketId1Offset] = PacketId1Value;
            Data[SlaveAddressOffset] = 0;
            currentIndex = HeaderSize;
        }

        /// <summary>
        ///     Initializes the packet header with the type that was set in the constructor.
        /// </summary>
        /// <remarks>
        ///     This method is used when the desttination address needs to be specified
        /// </remarks>
        /// <param name="slaveAddress"></param>
        public void InitializeHeader(Byte slaveAddress)
        {
            if (currentIndex >= HeaderSize)
                throw new InvalidOperationException("Already initialized");
            Data[PacketId0Offset] = PacketId0Value;
            Data[PacketId1Offset] = PacketId1Value;
            Data[SlaveAddressOffset] = slaveAddress;
            currentIndex = HeaderSize;
        }

        public void UpdateLength()
        {
            if (HeaderSize > currentIndex)
                throw new InvalidOperationException("Packet is too short for transmitting");
            // Writes the byte count after the header as the payload length. Call it before the CRC
            // is appended, or the CRC would be counted in the length.
            Byte[] bytes = BitConverter.GetBytes((UInt16) (currentIndex - HeaderSize));
            Array.ConstrainedCopy(bytes, 0, Data, PayloadSizeOffset, bytes.Length);
        }

        public override string ToString()
        {
            return $"{{Packet: {BitConverter.ToString(Data, 0, currentIndex)}}}";
        }

        /// <summary>
        /// Clears the whole buffer and then restores the type byte, so header initialization can
        /// follow.
        /// </summary>
        public void Reset(PacketType packetType)
        {
            currentIndex = 0;
            PacketId0 = 0;
            PacketId1 = 0;
            Array.Clear(Data, 0, Data.Length);
            Type = packetType;
        }
    }
}
