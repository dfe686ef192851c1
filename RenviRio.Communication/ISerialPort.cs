/*
 * Abstracts a serial port. It opens by name with a baud rate defaulting to 115200, closes, and
 * sends or receives a given byte count.
 */
using System;

namespace RenviRio.Communication
{
    public interface ISerialPort: IDisposable
    {
        void OpenPort(string portName, int baudRate = 115200);
        void Close();
        bool IsOpen { get; }
        int BytesToRead { get; }
        int Receive(byte[] buffer, int size);
        int Send(byte[] buffer, int size);
    }
}
