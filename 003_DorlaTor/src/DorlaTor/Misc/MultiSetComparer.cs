/*
 * Compares two sequences as multisets: they are equal when each element, nulls included, occurs
 * the same number of times in both, regardless of order. Equals first settles nulls, identical
 * references and count differences between ICollection instances. It then tallies each sequence
 * into a dictionary keyed with the supplied element comparer and compares the tallies. GetHashCode
 * sorts element hashes before combining them, so sequences that Equals treats as equal hash alike.
 * For example {1, 2, 2} equals {2, 1, 2} but not {1, 2}.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorlaTor.Misc
{
    /// <summary>
    /// Equality comparer for IEnumerables based on subset equality, no order.
    /// </summary>
    public class MultiSetComparer<T> : IEqualityComparer<IEnumerable<T>>
    {
        private readonly IEqualityComparer<T> m_comparer;

        public MultiSetComparer(IEqualityComparer<T> comparer = null)
        {
            m_comparer = comparer ?? EqualityComparer<T>.Default;
        }

        public bool Equals(IEnumerable<T> first, IEnumerable<T> second)
        {
            if (first == null)
                return second == null;

            if (second == null)
                return false;

            if (ReferenceEquals(first, second))
                return true;

            // Counts can be compared without enumerating only when both sides are collections;
            // otherwise the full tally below decides.
            if (first is ICollection<T> firstCol && second is ICollection<T> secondCol)
            {
                if (firstCol.Count != secondCol.Count)
                    return false;

                if (firstCol.Count == 0)
                    return true;
            }

            return !HaveMismatchedElement(first, second);
        }

        private bool HaveMismatchedElement(IEnumerable<T> first, IEnumerable<T> second)
        {
            int firstNullCount;
            int secondNullCount;

            var firstElementCounts = GetElementCounts(first, out firstNullCount);
            var secondElementCounts = GetElementCounts(second, out secondNullCount);

            // A different number of distinct keys already proves a mismatch; with equal key
            // counts, checking each key of the first side is enough, because a key missing from
            // the second side reads as 0.
            if (firstNullCount != secondNullCount || firstElementCounts.Count != secondElementCounts.Count)
                return true;

            foreach (var kvp in firstElementCounts)
            {
                var firstElementCount = kvp.Value;
                int secondElementCount;
                secondElementCounts.TryGetValue(kvp.Key, out secondElementCount);

                if (firstElementCount != secondElementCount) return true;
            }

            return false;
        }

        private Dictionary<T, int> GetElementCounts(IEnumerable<T> enumerable, out int nullCount)
        {
            // Null elements are counted separately because Dictionary keys cannot be null.
            var dictionary = new Dictionary<T, int>(m_comparer);
            nullCount = 0;

            foreach (T element in enumerable)
            {
                if (element == null)
                {
                    nullCount++;
                }
                else
                {
                    int num;
                    dictionary.TryGetValue(element, out num);
                    num++;
                    dictionary[element] = num;
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Sorting by the hash codes of m_comparer makes the hash independent of order.
        /// Nulls contribute 42.
        /// </summary>
        public int GetHashCode(IEnumerable<T> enumerable)
        {
            if (enumerable == null)
                throw new ArgumentNullException("enumerable");

            int hash = 17;

            foreach (int valHash in enumerable.Select(x => (x != null) ? m_comparer.GetHashCode(x) : 42).OrderBy(h => h))
                unchecked
                {
                    // Example: hashes 5 and 3 sort to 3, 5, giving (17*23+3)*23+5 = 9067;
                    // unchecked lets large products wrap instead of throwing.
                    hash = hash * 23 + valHash;
                }
            
            return hash;
        }
    }
}
