/*
 * Compares two sequences as multisets: they are equal when they hold the same elements with the
 * same counts, in any order. Equals takes quick exits for nulls, for the same reference, and for
 * collections of different or zero size. Otherwise it builds a count dictionary for each side,
 * keyed with the element comparer, and compares the two. Null elements are counted separately
 * because a dictionary cannot hold a null key. GetHashCode combines element hashes in sorted order
 * so that it agrees with Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;



namespace DorlaTor.Core.Misc
{
    public class MultiSetComparer<T> : IEqualityComparer<IEnumerable<T>>
    {
        private readonly IEqualityComparer<T> m_comparer;
        public MultiSetComparer(IEqualityComparer<T> comparer = null)
        {
            // Default equality is used when no comparer is passed. The same comparer keys the
            // count dictionaries and produces the element hashes.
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

            // The size shortcut applies only when both sides are ICollection<T>. Other sequences
            // are enumerated in full by the counting step.
            if (first is ICollection<T> firstCollection && second is ICollection<T> secondCollection)
            {
                if (firstCollection.Count != secondCollection.Count)
                    return false;

                if (firstCollection.Count == 0)
                    return true;
            }

            return !HaveMismatchedElement(first,  second);
        }

        private bool HaveMismatchedElement(IEnumerable<T> first, IEnumerable<T> second)
        {
            int firstNullCount;
            var firstElementCounts = GetElementCounts(first, out firstNullCount);

            int secondNullCount;
            var secondElementCounts = GetElementCounts(second, out secondNullCount);

            // Because the null counts and the numbers of distinct keys match, checking one
            // direction is enough: every key of first must appear in second with the same count.
            // Example: {a,a,b} against {a,b,b} has two keys on each side, but a counts 2 against
            // 1, so a mismatch is reported.
            if (firstNullCount != secondNullCount || firstElementCounts.Count != secondElementCounts.Count)
                return true;

            foreach (var kvp in firstElementCounts)
            {
                var firstElementCount = kvp.Value;
                int secondElementCount;
                // A key missing from second leaves secondElementCount at 0. That can never equal a
                // count from first, because those start at 1.
                secondElementCounts.TryGetValue(kvp.Key, out secondElementCount);

                if (firstElementCount != secondElementCount)
                    return true;
            }

            return false;
        }

        private Dictionary<T, int> GetElementCounts(IEnumerable<T> enumerable, out int nullCount)
        {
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
                    // TryGetValue leaves num at 0 for a new key, so the first time an element is
                    // seen it is stored with a count of 1.
                    dictionary.TryGetValue(element, out var num);
                    num++;
                    dictionary[element] = num;
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Sorting the element hashes makes the hash independent of order, so equal multisets hash
        /// equally.
        /// </summary>
        public int GetHashCode(IEnumerable<T> enumerable)
        {
            if (enumerable == null)
                throw new ArgumentNullException(nameof(enumerable));

            // Not the greatest hash algorithm, but should be sufficient for this...
            int hash = 17;
            // Null elements hash as 42. Example: element hashes 5 and 3 are sorted to 3,5, giving
            // (17*23+3)*23+5 = 9067 whichever order they came in.
            foreach (var itemHash in enumerable.Select(x => x == null ? 42 : m_comparer.GetHashCode(x)).OrderBy(h => h))
            {
                hash = hash * 23 + itemHash;
            }
            return hash;
        }
    }
}
