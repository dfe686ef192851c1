/*
 * Abstracts a socket. It connects to a given address or any address, sends and receives by size,
 * checks IP strings and returns local address bytes.
 */
using System;

namespace RenviRio.Communication
{
    public interface ISocket: IDisposable
    {
        void ConnectAnyIP(ushort port);
        void ConnectIP(string address, ushort port);
        void Close();

        bool Connected { get; }
        int Available { get; }

        int Receive(byte[] buffer, int size);
        int Send(byte[] buffer, int size);
        bool CheckIPValid(string strIP);
        byte[] GetLocalIpBytes();
    }
}
