/*
 * Event data reporting whether a pairing attempt succeeded, along with an unsigned result code.
 */
using System;

namespace RenviRio.Communication.Bluetooth
{
    public class PairingCompletedEventArgs : EventArgs
    {
        public bool Succeeded { get; set; }
        public uint Result { get; set; }

        public PairingCompletedEventArgs()
        {
        }
    }
}
