/*
 * Bit flags for a timeline event's traits, combinable within one byte.
 */
using System;

namespace RentaRia.Models
{
    [Flags]
    public enum TimelineEventFlags : byte
    {
        None = 0,
        Crit = 1 << 0,
        DirectHit = 1 << 1,
        Healing = 1 << 2,
        Pet = 1 << 3,
    }
}
