/*
 * Puts the current time and a minimum DateTime behind an interface.
 */
using System;

namespace RenviRio.Communication
{
    public interface IDateTimeProvider
    {
        DateTime Now { get; }
        DateTime MinValue { get; }
    }
}
