using System;

namespace RenviRio.Communication
{
    /// <summary>
    /// This class represents the incoming data buffer. Comm Ports can receive data in 
    /// partial packets. This struct is used to store the incomplete data until the 
    /// entire packet is received. Once complete, the buffer is cleared and is then ready to
    /// receive a new packet.
    /// </summary>
    /// <remarks>
    /// I know there are <b>public data</b> members but I don't want the overhead of properties in the received parsing.
    /// </remarks>
    public class RxData
    {
        /// <summary>
        /// These are public fields, kept deliberately so the receive parsing avoids property
        /// overhead. bufCounter is the fill count of rxBuffer.
        /// </summary>
        public byte[] rxBuffer;
        public byte[] buffer;
        public ushort bufCounter;
        public int bytesRead;

        /// <summary>
        /// This is a per-instance readonly field rather than a const. It sets the size rxBuffer is
        /// reallocated to on every reset.
        /// </summary>
        public readonly int MaxBufferLength = 4096;

        /// <summary>
        /// Constructor
        /// </summary>
        public RxData()
        {
            ResetData();
        }

        /// <summary>
        /// This function resets all the buffers and members back to default values.
        /// </summary>
        public void ResetData()
        {
            // Fresh arrays are allocated rather than cleared, so any caller still holding the old
            // array keeps its data.
            rxBuffer = new byte[MaxBufferLength];
            buffer = new byte[1];
            bufCounter = 0;
            bytesRead = 0;
        }

        /// <summary>
        /// This function will resize the rxBuffer to the actual data size instead of the MaxBufferLength size.
        /// </summary>
        public void FitBufferToData()
        {
            // Only the first bufCounter bytes are kept. After this call rxBuffer is no longer
            // MaxBufferLength long until ResetData runs.
            var temp = new byte[bufCounter];
            Array.Copy(rxBuffer, 0, temp, 0, bufCounter);
            rxBuffer = temp;
        }
    }
}
