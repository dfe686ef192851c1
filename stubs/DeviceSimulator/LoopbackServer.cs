// Stand-in for the embedded controllers (none on these machines): the loopback TCP server under a controller's port and the J1939 bus.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// Listens on one endpoint and serves each host that connects on a thread of its own.
    /// </summary>
    internal abstract class LoopbackServer
    {
        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _stopping;

        protected LoopbackServer(IPEndPoint endPoint)
        {
            RequestedEndPoint = endPoint;
        }

        public IPEndPoint RequestedEndPoint { get; }

        /// <summary>
        /// The endpoint listened on (its port chosen by the system when 0 was asked for).
        /// </summary>
        public IPEndPoint EndPoint => (IPEndPoint)_listener?.LocalEndpoint;

        protected bool Stopping => _stopping;

        public void Stop()
        {
            _stopping = true;
            _listener?.Stop();
            CloseConnections();
            _acceptThread?.Join(2000);
        }

        protected void Listen(string name)
        {
            _listener = new TcpListener(RequestedEndPoint);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            _acceptThread = new Thread(Accept) { IsBackground = true, Name = "accept " + name };
            _acceptThread.Start();
        }

        /// <summary>
        /// Serves one connected host, on its own thread, until it goes.
        /// </summary>
        protected abstract void Serve(Socket socket);

        protected abstract void CloseConnections();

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
                new Thread(() => Serve(socket)) { IsBackground = true, Name = "host of " + _acceptThread.Name }.Start();
            }
        }
    }

    /// <summary>
    /// One host's connection: whole sends, one at a time.
    /// </summary>
    internal class LoopbackConnection
    {
        public LoopbackConnection(Socket socket)
        {
            Socket = socket;
        }

        public Socket Socket { get; }

        public void Send(byte[] bytes)
        {
            lock (this)
            {
                try
                {
                    Socket.Send(bytes);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    // The receive loop sees the connection end and drops it.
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
