/*
 * Creates TCP and UDP ISocket instances with logging, and reports a PlatformSocketType.
 */
using Common.Tools;

namespace RenviRio.Communication
{
    public interface ISocketFactory
    {
        PlatformSocketType PlatformSocketType { get; }
        ISocket GetTcpSocket(ILogProvider logProvider);
        ISocket GetUdpSocket(ILogProvider logProvider);
    }
}
