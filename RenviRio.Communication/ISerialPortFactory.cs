/*
 * Creates ISerialPort instances from a log provider and lists available serial port names.
 */
using System.Collections.Generic;
using Common.Tools;

namespace RenviRio.Communication
{
    public interface ISerialPortFactory
    {
        ISerialPort GetSerialPort(ILogProvider logProvider);
        List<string> AvailableSerialPorts { get; }
    }
}
