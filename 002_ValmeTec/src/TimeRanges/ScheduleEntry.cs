/*
 * Mutable record of one scheduled item: its time span, payload and priority.
 */
namespace ValmeTec.TimeRanges
{
    using System;

    internal class ScheduleEntry
    {
        // Fields
        public TimeSpan StartOffset;

        public TimeSpan EndOffset;

        public object Payload;

        public int Priority;
    }
}
