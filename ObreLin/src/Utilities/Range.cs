/*
 * A closed range [Min, Max]. default(Range<T>) is the empty range, which callers read as "no limit".
 */
using System;
using System.Collections.Generic;

namespace ObreLin.Utilities
{
    public struct Range<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }
        public bool IsEmpty => EqualityComparer<T>.Default.Equals(Min, default) && EqualityComparer<T>.Default.Equals(Max, default);

        public Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public override string ToString() => $"[{Min}, {Max}]";
    }
}
