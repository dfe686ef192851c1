// Stand-in for an embedded controller (none on these machines): the controller's TCP port on loopback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RenviRio.Protocol;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// Listens for hosts on one endpoint and hands each packet received to a master controller; replies go back on the
    /// connection the request came from, events to every connected host.
    /// </summary>
    internal class TcpControllerPort : LoopbackServer
    {
        private readonly SimulatedController _controller;
        private readonly TextWriter _log;
        private readonly List<LoopbackConnection> _links = new List<LoopbackConnection>();

        public TcpControllerPort(IPEndPoint endPoint, SimulatedController controller, TextWriter log)
            : base(endPoint)
        {
            _controller = controller;
            _log = log;
            _controller.EventSink = Broadcast;
        }

        public void Start()
        {
            Listen(_controller.Name);
            _log?.WriteLine($"[{_controller.Name}] listening on {EndPoint}");
        }

        protected override void CloseConnections()
        {
            lock (_links)
            {
                foreach (var link in _links)
                {
                    link.Close();
                }
                _links.Clear();
            }
        }

        protected override void Serve(Socket socket)
        {
            var link = new LoopbackConnection(socket);
            lock (_links)
            {
                _links.Add(link);
            }
            _log?.WriteLine($"[{_controller.Name}] host connected from {socket.RemoteEndPoint}");
            Receive(link);
        }

        private void Receive(LoopbackConnection link)
        {
            var reader = new PacketReader();
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = link.Socket.Receive(buffer)) > 0)
                {
                    foreach (var packet in reader.Feed(buffer, 0, count))
                    {
                        _controller.Dispatch(packet, reply => link.Send(reply.GetAllPacketBytes()));
                    }
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                lock (_links)
                {
                    _links.Remove(link);
                }
                link.Close();
                if (!Stopping)
                {
                    _log?.WriteLine($"[{_controller.Name}] host disconnected");
                }
            }
        }

        private void Broadcast(Packet packet)
        {
            List<LoopbackConnection> links;
            lock (_links)
            {
                links = new List<LoopbackConnection>(_links);
            }
            var bytes = packet.GetAllPacketBytes();
            foreach (var link in links)
            {
                link.Send(bytes);
            }
        }
    }
}
