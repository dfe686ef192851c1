/*
 * Bit flags for the last error; 3 means both clock flags are set.
 */
using System;

namespace RenviRio.Protocol
{
    [Flags]
    public enum LastError
    {
        None = 0,
        ExternalClock = 1,
        RtcExternalClock = 2,
    }
}
