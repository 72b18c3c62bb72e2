/*
 * Holds scheduled entries with time offsets and returns those that overlap a query window.
 */
namespace ValmeTec.Scheduling
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using ValmeTec.TimeRanges;

    internal class ScheduleTable
    {
        protected List<ScheduleEntry> Entries;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ScheduleEntry> GetEntriesInRange(TimeSpan startTime, TimeSpan endTime)
        {
            // The overlap test is inclusive at both ends: an entry from 5s to 10s is returned for
            // a window from 10s to 20s. Each match is copied into a new entry, so callers can
            // change its offsets or priority without touching the table, though Payload still
            // refers to the same object.
            return this.Entries.Where(x => x.EndOffset >= startTime && endTime >= x.StartOffset).Select(x => new ScheduleEntry()
            {
                Payload = x.Payload,
                Priority = x.Priority,
                StartOffset = x.StartOffset,
                EndOffset = x.EndOffset
            }).ToList<ScheduleEntry>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ScheduleTable Load(object source)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ScheduleTable Create(object source)
        {
            return null;
        }
    }
}
