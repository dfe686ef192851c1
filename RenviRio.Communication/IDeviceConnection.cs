/*
 * Declares the contract for one device link of any DeviceConnectionType. It covers sending raw
 * bytes or a Packet, reading, opening, closing and a receiver, plus events for received packets,
 * connection status, CRC failures and device information updates. RegisterFilter pairs an
 * IPacketFilter with a receiving connection. ReceivePacket lets a packet be handed to a connection
 * from outside it.
 */
using System;
using RenviRio.Protocol;

namespace RenviRio.Communication
{
    /// <summary>
    /// Handlers receive the connection that raised the event along with the packet arguments.
    /// </summary>
    public delegate void PacketReceivedEventHandler(IDeviceConnection device, PacketReceivedEventArgs e);

    public interface IDeviceConnection: IDisposable
    {
        DeviceConnectionType ConnectionType { get; }
        DeviceInfo DeviceInformation { get; set; }
        byte Address { get; set; }
        DateTime LastReceived { get; set; }

        event PacketReceivedEventHandler PacketReceived;
        event EventHandler<bool> ConnectionStatusChanged;
        event EventHandler<Packet> CrcPacketFail;
        event EventHandler<DeviceInfo> DeviceInformationUpdated;

        bool Send(byte[] data);
        bool Read(byte[] data);
        bool Send(Packet data);
        void StartReceiver();
        bool Open(params object[] args);
        void Close();
        void LockBus();
        void RegisterFilter(IPacketFilter filter, IDeviceConnection receiver);
        void UnregisterFilter(IPacketFilter filter);
        void ReceivePacket(ReceivedPacket packet);
        bool IsOpened { get; }
        bool ConnectionStatus { get; }
        bool IsSlave { get; }
        bool RequestDeviceInformation(bool pollSlaves, bool requestVerbose);
    }
}
