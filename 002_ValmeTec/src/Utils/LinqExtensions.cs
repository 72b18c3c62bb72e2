/*
 * Returns the last itemCount items of a sequence, copying it into an array first unless it already
 * is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValmeTec.Utils {
    public static class LinqExtensions {
        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int itemCount) {
            var sourceArray = source as T[] ?? source.ToArray();
            // With 5 items and itemCount 2 it skips 3; an itemCount above 5 skips none and returns
            // all.
            return sourceArray.Skip(Math.Max(0, sourceArray.Count() - itemCount));
        }
    }
}
