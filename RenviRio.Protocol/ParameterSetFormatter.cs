/*
 * Builds a set-parameter request. CreatePacket must run first to allocate and address the packet;
 * then each Add appends one entry of a two-byte id, a one-byte length and the data, and refreshes
 * the packet length.
 */
using System;
using System.Linq;
using System.Text;

namespace RenviRio.Protocol
{
    public class ParameterSetFormatter : PacketFormatter
    {
    	public override PacketType PacketType
    	{
    		get { return PacketType.SetParameter; }
    	}

        public override void CreatePacket(byte address)
        {
        	Packet = new Packet(PacketType);
        	Packet.InitializeHeader(address);
        }

        public void Add(ushort parameterId, DateTime value)
        {
            // BitConverter writes the id in the machine's byte order.
            Packet.Append(BitConverter.GetBytes(parameterId));
            Packet.Append((byte)7);
            var bytes = new byte[7];
            // The time is packed as seven bytes: year offset from 2000, zero-based month, day,
            // hour, minute, second and weekday; e.g. year 2031 gives 31 and March gives 2.
            bytes[0] = (byte)((value.Year - 2000));
            bytes[1] = (byte)(value.Month - 1);
            bytes[2] = (byte)value.Day;
            bytes[3] = (byte)value.Hour;
            bytes[4] = (byte)value.Minute;
            bytes[5] = (byte)value.Second;

            // The weekday is remapped so Monday is 0 and Sunday is 6, whereas DayOfWeek counts
            // Sunday as 0.
            if (value.DayOfWeek == DayOfWeek.Sunday)
                bytes[6] = 6;
            else
                bytes[6] = (byte)((int)value.DayOfWeek - 1);
            
            Packet.Append(bytes);
            Packet.UpdateLength();
        }

        public void Add(ushort parameterId, byte[] dataBytes)
        {
            Packet.Append(BitConverter.GetBytes(parameterId));
            // The length prefix is one byte, so the data is expected to be at most 255 bytes.
            Packet.Append((byte)dataBytes.Length);
            Packet.Append(dataBytes);
            Packet.UpdateLength();

        }

        public void Add(ControllerParameter parameter)
        {
            // Delegates to the byte-array overload, using the parameter's own encoding from
            // GetBytes.
            Add((ushort)parameter.Descriptor.Id, parameter.GetBytes());
        }

    }
}
