/*
 * Extension helpers for clamping, tolerance tests, rounding, circular indexing, bit packing, and
 * set and dictionary shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
    public static class Common
    {
        public static T CapValue<T>(this T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                return min;
            return value.CompareTo(max) > 0 ? max : value;
        }

        public static bool AlmostEqualsZero(this double value)
        {
            // The test is strictly below 1e-9, while EqualDoubles accepts a difference equal to
            // the tolerance.
            return Math.Abs(value) < 1e-9;
        }

        public static bool EqualDoubles(this double a, double b, double tolerance = 1e-9)
        {
            return Math.Abs(a - b) <= tolerance;
        }

        public static double MinIfAny<T>(this IEnumerable<T> items, Func<T, double> selector)
        {
            // An empty sequence gives double.MaxValue; items is enumerated twice.
            return items.Any() ? items.Min(selector) : double.MaxValue;
        }

        public static void Cap<T>(List<T> list, int n)
        {
            if (list.Count > n)
                list.RemoveRange(n, list.Count - n);
        }

        public static Domain DomainFromCenter(long center, double fraction)
        {
            // Example: center 1000 and fraction 0.2 give [800, 1200], while a negative center
            // gives Va above Vb.
            return new Domain((long)Math.Round(center * (1 - fraction)), (long)Math.Round(center * (1 + fraction)));
        }

        public static long NearestValue(this long value, long step)
        {
            // Halves round away from zero: 25 with step 10 gives 30, and −25 gives −30.
            return (long)Math.Round((double)value / step, MidpointRounding.AwayFromZero) * step;
        }

        public static T Next<T>(this T[] array, int index)
        {
            return array[(index + 1) % array.Length];
        }

        public static T Prev<T>(this T[] array, int index)
        {
            // Wraps around, so index 0 gives the last element.
            return array[(index - 1 + array.Length) % array.Length];
        }

        public static T[] DeepCopyArray<T>(this T[] array)
        {
            // Clone is shallow, so reference-type elements are shared with the original.
            return (T[])array.Clone();
        }

        public static bool AllSame<T>(this T[] array)
        {
            // An empty array gives true, since array[0] is never read.
            return array.All(v => EqualityComparer<T>.Default.Equals(v, array[0]));
        }

        // Bit i of the value is element i (16 bits).
        public static bool[] ToBoolArray(this ushort value)
        {
            // Example: 5 gives true, false, true, then thirteen false.
            return Enumerable.Range(0, 16).Select(i => (value >> i & 1) == 1).ToArray();
        }

        public static ushort ToUShort(this bool[] bits)
        {
            int value = 0;
            for (int i = 0; i < bits.Length; i++)
                if (bits[i])
                    value |= 1 << i;
            // Bits past index 15 are lost in the cast; [true, false, true] gives 5.
            return (ushort)value;
        }

        public static void SafeAdd<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            set.UnionWith(items);
        }

        public static void SafeAdd<T>(this HashSet<T> set, T item)
        {
            set.Add(item);
        }

        public static bool None<T>(this IEnumerable<T> items)
        {
            return !items.Any();
        }

        public static IEnumerable<TValue> GetFlattenedValues<TKey, TValue>(this IDictionary<TKey, TValue[]> dictionary)
        {
            return dictionary.Values.SelectMany(v => v);
        }

        public static int ToRoundedInt(this double value)
        {
            // Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
            return (int)Math.Round(value);
        }

        public static long ToRoundedLong(this double value)
        {
            return (long)Math.Round(value);
        }
    }
}
