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
    internal class TcpControllerPort
    {
        private readonly SimulatedController _controller;
        private readonly TextWriter _log;
        private readonly List<Link> _links = new List<Link>();
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _stopping;

        public TcpControllerPort(IPEndPoint endPoint, SimulatedController controller, TextWriter log)
        {
            RequestedEndPoint = endPoint;
            _controller = controller;
            _log = log;
            _controller.EventSink = Broadcast;
        }

        public IPEndPoint RequestedEndPoint { get; }

        /// <summary>
        /// The endpoint listened on (its port chosen by the system when 0 was asked for).
        /// </summary>
        public IPEndPoint EndPoint => (IPEndPoint)_listener?.LocalEndpoint;

        public void Start()
        {
            _listener = new TcpListener(RequestedEndPoint);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            _acceptThread = new Thread(Accept) { IsBackground = true, Name = "accept " + _controller.Name };
            _acceptThread.Start();
            _log?.WriteLine($"[{_controller.Name}] listening on {EndPoint}");
        }

        public void Stop()
        {
            _stopping = true;
            _listener?.Stop();
            lock (_links)
            {
                foreach (var link in _links)
                {
                    link.Close();
                }
                _links.Clear();
            }
            _acceptThread?.Join(2000);
        }

        private void Accept()
        {
            while (!_stopping)
            {
                Socket socket;
                try
                {
                    socket = _listener.AcceptSocket();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                socket.NoDelay = true;
                var link = new Link(socket);
                lock (_links)
                {
                    _links.Add(link);
                }
                _log?.WriteLine($"[{_controller.Name}] host connected from {socket.RemoteEndPoint}");
                new Thread(() => Receive(link)) { IsBackground = true, Name = "link " + _controller.Name }.Start();
            }
        }

        private void Receive(Link link)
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
                        _controller.Dispatch(packet, link.Send);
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
                if (!_stopping)
                {
                    _log?.WriteLine($"[{_controller.Name}] host disconnected");
                }
            }
        }

        private void Broadcast(Packet packet)
        {
            List<Link> links;
            lock (_links)
            {
                links = new List<Link>(_links);
            }
            foreach (var link in links)
            {
                link.Send(packet);
            }
        }

        /// <summary>
        /// One host's connection.
        /// </summary>
        private class Link
        {
            public Link(Socket socket)
            {
                Socket = socket;
            }

            public Socket Socket { get; }

            public void Send(Packet packet)
            {
                var bytes = packet.GetAllPacketBytes();
                lock (this)
                {
                    try
                    {
                        Socket.Send(bytes);
                    }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                    {
                        // The receive loop sees the connection end and drops the link.
                    }
                }
            }

            public void Close()
            {
                try
                {
                    Socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                }
                Socket.Dispose();
            }
        }
    }
}
