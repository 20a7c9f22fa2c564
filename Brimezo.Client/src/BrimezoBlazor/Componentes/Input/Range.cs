/*
 * Holds a start and an end value of any type, with equality decided by both ends.
 */
using System;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    public class Range<T>
    {
        public T? Start { get; set; }
        public T? End { get; set; }
        public Range() { }

        public Range(T start, T end)
        {
            Start = start;
            End = end;
        }

        override public bool Equals(Object? obj)
        {
            Range<T>? temp = obj as Range<T>;

            if (temp != null)
            {
                // Each end is compared with its own Equals, so Range<int>(1, 5) equals another
                // Range<int>(1, 5) but not Range<int>(1, 6).
                if (object.Equals(temp.Start, this.Start) && object.Equals(temp.End, this.End))
                {
                    return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Start, End);
        }
    }
}
