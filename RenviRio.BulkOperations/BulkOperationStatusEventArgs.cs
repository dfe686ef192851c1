/*
 * Event data describing a bulk run's progress: the current operation and device connection, the
 * operation's order and its index within that order, and a progress value, all set once by the
 * constructor.
 */
using System;
using RenviRio.Communication;

namespace RenviRio.BulkOperations
{
    public class BulkOperationStatusEventArgs : EventArgs
    {
        public BulkOperation CurrentOperation;
        public IDeviceConnection CurrentDevice;
        public int OperationOrder;
        public int OperationOrderIndex;
        public int Progress;

        public BulkOperationStatusEventArgs(BulkOperation currentOperation, IDeviceConnection currentDevice, int operationOrder, int operationIndex, int progress)
        {
            CurrentOperation = currentOperation;
            CurrentDevice = currentDevice;
            OperationOrder = operationOrder;
            OperationOrderIndex = operationIndex;
            Progress = progress;
        }
    }
}
