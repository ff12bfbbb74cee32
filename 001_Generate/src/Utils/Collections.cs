/*
 * Small collection helpers: a dictionary that creates missing values, an identity comparer, and an
 * element-wise list comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Utils
{
    public class DefaultDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TValue : new()
    {
        /// <summary>
        /// Reading a missing key stores a new TValue. This indexer hides the base one, so access
        /// through a Dictionary reference throws instead.
        /// </summary>
        public new TValue this[TKey key]
        {
            get
            {
                if (!TryGetValue(key, out TValue value))
                {
                    value = new TValue();
                    Add(key, value);
                }
                return value;
            }
            set => base[key] = value;
        }
    }

    public class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public new bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            // An identity hash that ignores any overridden GetHashCode, matching the reference
            // test in Equals.
            return RuntimeHelpers.GetHashCode(obj);
        }
    }

    public static class Similarity
    {
        public static bool Same(IList<double> a, IList<double> b, Func<double, double, double, bool> equal, double tolerance)
        {
            // Zip pairs elements by index, and the count check keeps a shorter list from passing.
            return a.Count == b.Count && a.Zip(b, (x, y) => equal(x, y, tolerance)).All(e => e);
        }
    }
}
