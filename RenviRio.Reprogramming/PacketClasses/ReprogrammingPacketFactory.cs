/*
 * Builds the reprogramming protocol packets for a device address, with one factory method per
 * step. Each method runs the same formatter sequence: CreatePacket with the address, any AddData
 * payload, then CompletePacket, and it returns the formatter's Packet. Only connect, sector erase
 * and programming data carry a payload.
 */
using RenviRio.Protocol;
using System;

namespace RenviRio.Reprogramming.PacketClasses
{
    public static class ReprogrammingPacketFactory
    {
        public static Packet GetConnectPacket(byte deviceConnectionAddress)
        {
            ConnectPacketFormatter packet = new ConnectPacketFormatter();
            packet.CreatePacket(deviceConnectionAddress);
            // The connect payload is the fixed DeviceConstants.ConnectKey, the same for every
            // device address.
            packet.AddData(DeviceConstants.ConnectKey);
            packet.CompletePacket();
            return packet.Packet;
        }

        public static Packet GetDisconnectPacket(byte deviceConnectionAddress)
        {
            DisconnectPacketFormatter packet = new DisconnectPacketFormatter();
            packet.CreatePacket(deviceConnectionAddress);
            packet.CompletePacket();
            return packet.Packet;
        }

        public static Packet GetRebootPacket(byte deviceConnectionAddress)
        {
            RebootPacketFormatter packet = new RebootPacketFormatter();
            packet.CreatePacket(deviceConnectionAddress);
            packet.CompletePacket();
            return packet.Packet;
        }

        public static Packet GetSectorErasePacket(byte deviceConnectionAddress, HardwarePlatForm targetDevicePlatformId)
        {
            SectorEraseFormatter packet = new SectorEraseFormatter();
            packet.CreatePacket(deviceConnectionAddress);

            // Range test relies on the declared order of HardwarePlatForm, so reordering that enum
            // changes which devices get an empty payload.
            // Jrh6 .. Alphadrive are not in this version's HardwarePlatForm and their ids are not
            // known, so no platform takes the empty payload and every device gets sectors 4 and 5.
            if (false /* targetDevicePlatformId >= HardwarePlatForm.Jrh6 && targetDevicePlatformId <= HardwarePlatForm.Alphadrive */)
            {
                packet.AddData(new byte[] { });
            }
            else
            {
                packet.AddData(new byte[] { 4, 5 });
            }

            packet.CompletePacket();
            return packet.Packet;
        }

        public static Packet GetProgrammingDataPacket(byte deviceConnectionAddress, uint address, byte[] data)
        {
            ProgrammingDataFormatter packet = new ProgrammingDataFormatter();
            packet.CreatePacket(deviceConnectionAddress);
            // The address goes first as four bytes in the machine's byte order, which is
            // little-endian on common platforms, so 0x08000100 is sent as 00 01 00 08 ahead of the
            // data.
            packet.AddData(BitConverter.GetBytes(address));
            // data is appended exactly as given, and its length is not checked here against any
            // record size.
            packet.AddData(data);
            packet.CompletePacket();
            return packet.Packet;
        }

        /// <summary>
        /// Like disconnect and reboot, this packet has no payload beyond what CreatePacket and
        /// CompletePacket add.
        /// </summary>
        public static Packet GetProgrammingDonePacket(byte deviceConnectionAddress)
        {
            ProgrammingDoneFormatter packet = new ProgrammingDoneFormatter();
            packet.CreatePacket(deviceConnectionAddress);
            packet.CompletePacket();
            return packet.Packet;
        }
    }
}
