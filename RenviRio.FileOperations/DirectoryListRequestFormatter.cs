/*
 * Builds the directory listing request; the operation byte is appended during CreatePacket,
 * straight after the header the base class writes.
 */
using System;

namespace RenviRio.FileOperations
{
    [CLSCompliant(false)]
    public class DirectoryListRequestFormatter : FileRequestFormatter
    {
        public override FileOperation OperationType
        {
            get { return FileOperation.DirectoryListing; }
        }

        public override void CreatePacket(byte address)
        {
            base.CreatePacket(address);

            // Interleave the FileOperation with the indexes
            SetOperationType(OperationType);
        }
    }
}
