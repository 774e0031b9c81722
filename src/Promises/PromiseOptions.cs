/*
 * Flags for starting a promise; the values are cast to TaskCreationOptions.
 */
using System;

namespace RocketHelpers.Promises
{
    [Flags]
    public enum PromiseOptions
    {
        None = 0x00,
        LongRunning = 0x02
    }
}
