// Stand-in for a J1939 bus with one controller node on it (no bus and no controller on these machines), served on loopback TCP to j1939PubSubClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using j1939PubSubClient.Common;
using RenviRio.Protocol;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// The bus the j1939PubSubClient connects to (frames: <see cref="J1939BusFrame"/>): every message a client publishes
    /// goes to the other clients that receive and to the controller node. The node answers the address-claim request with
    /// its NAME (manufacturer code 587) and takes whole packets in PGN 0xEF00 (data <c>[0x00] + packet</c>), answering the
    /// same way to the sender's address.
    /// </summary>
    internal class J1939Bus : LoopbackServer
    {
        public const uint ProprietaryAPgn = 0xEF00;

        public const uint ManufacturerCode = 587;

        private const byte GlobalAddress = 0xFF;

        private const byte Priority = 6;

        private const string NodeClientId = "simulated-node";

        private readonly SimulatedController _controller;
        private readonly byte _nodeAddress;
        private readonly TextWriter _log;
        private readonly List<Client> _clients = new List<Client>();
        private byte _lastHostAddress = GlobalAddress;

        public J1939Bus(IPEndPoint endPoint, SimulatedController controller, byte nodeAddress, TextWriter log)
            : base(endPoint)
        {
            _controller = controller;
            _nodeAddress = nodeAddress;
            _log = log;
            _controller.EventSink = packet => Publish(Wrap(packet, _lastHostAddress), NodeClientId);
        }

        /// <summary>
        /// The node's 64-bit NAME, little-endian: identity number (21 bits), manufacturer code (11), ECU instance (3),
        /// function instance (5), function (8), reserved (1), vehicle system (7), vehicle system instance (4), industry
        /// group (3), arbitrary address capable (1).
        /// </summary>
        public byte[] Name
        {
            get
            {
                const ulong identity = 0x01939;
                ulong name = identity
                    | ((ulong)ManufacturerCode << 21)
                    | (0x81UL << 40)
                    | (0x05UL << 49)
                    | (0x2UL << 60);
                return BitConverter.GetBytes(name);
            }
        }

        public void Start()
        {
            Listen("J1939 bus");
            _log?.WriteLine($"[J1939 bus] listening on {EndPoint}, node {_controller.Name} at address 0x{_nodeAddress:X2}");
        }

        protected override void CloseConnections()
        {
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        protected override void Serve(Socket socket)
        {
            Receive(socket);
        }

        private void Receive(Socket socket)
        {
            Client client = null;
            try
            {
                using (var stream = new NetworkStream(socket, false))
                {
                    if (!J1939BusFrame.TryRead(stream, out var kind, out var body) || kind != J1939BusFrame.Hello ||
                        !J1939BusFrame.TryDecodeHello(body, out var role, out var clientId))
                    {
                        return;
                    }
                    client = new Client(socket, role, clientId);
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    _log?.WriteLine($"[J1939 bus] client {clientId} connected ({(char)role})");

                    while (J1939BusFrame.TryRead(stream, out kind, out body))
                    {
                        if (kind != J1939BusFrame.Message || client.Role == J1939BusFrame.RoleSubscribe)
                        {
                            continue;
                        }
                        var message = J1939BusFrame.DecodeMessage(body);
                        if (message != null)
                        {
                            Publish(message, clientId);
                            OnNodeMessage(message);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                if (client != null)
                {
                    lock (_clients)
                    {
                        _clients.Remove(client);
                    }
                }
                try
                {
                    socket.Dispose();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// What the node does with a message on the bus.
        /// </summary>
        private void OnNodeMessage(J1939Message message)
        {
            if (message.PGN == J1939.RequestPgn && message.DataLength >= 3 &&
                (message.DA == GlobalAddress || message.DA == _nodeAddress) &&
                (message.Data[0] | (message.Data[1] << 8) | (message.Data[2] << 16)) == J1939.AddressClaimPgn)
            {
                Publish(new J1939Message(J1939.AddressClaimPgn, _nodeAddress, GlobalAddress, Priority, Name), NodeClientId);
            }
            else if (message.PGN == ProprietaryAPgn && message.DA == _nodeAddress && message.DataLength > 1 && message.Data[0] == 0)
            {
                _lastHostAddress = message.SA;
                // One message carries one whole packet.
                foreach (var packet in new PacketReader().Feed(message.Data, 1, message.DataLength - 1))
                {
                    _controller.Dispatch(packet, reply => Publish(Wrap(reply, message.SA), NodeClientId));
                }
            }
        }

        private J1939Message Wrap(Packet packet, byte destination)
        {
            var bytes = packet.GetAllPacketBytes();
            var data = new byte[bytes.Length + 1];
            Array.Copy(bytes, 0, data, 1, bytes.Length);
            return new J1939Message(ProprietaryAPgn, _nodeAddress, destination, Priority, data);
        }

        /// <summary>
        /// Hands a message to every receiving client but its sender.
        /// </summary>
        private void Publish(J1939Message message, string senderId)
        {
            var frame = J1939BusFrame.EncodeMessage(message);
            List<Client> clients;
            lock (_clients)
            {
                clients = _clients.Where(c => c.Role != J1939BusFrame.RolePublish && c.Id != senderId).ToList();
            }
            foreach (var client in clients)
            {
                client.Send(frame);
            }
        }

        private class Client : LoopbackConnection
        {
            public Client(Socket socket, byte role, string id)
                : base(socket)
            {
                Role = role;
                Id = id;
            }

            public byte Role { get; }

            public string Id { get; }
        }
    }
}
