/*
 * Base for requests that append their operation byte straight after the header through
 * SetOperationType. The constants give offset 0 for the operation byte and offset 1 for the index
 * byte.
 */
using System;
using RenviRio.FileOperations.Formatters;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public abstract class FileRequestFormatter : FileOperationPacketFormatter
    {
        public const int OperationOffset = 0;
        public const int OperationSize = 1;

        public const int IndexOffset = 1;
        public const int IndexSize = 1;

        protected void SetOperationType(FileOperation operation)
        {
            this.Packet.Append((byte)operation);
            // The length is updated right away, so a packet built only in CreatePacket already
            // holds a correct length.
            this.Packet.UpdateLength();
        }
    }
}
