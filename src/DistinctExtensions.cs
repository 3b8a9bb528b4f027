/*
 * Lets a sequence be de-duplicated by a projected key instead of by the items themselves. The
 * extension wraps the key selector in a comparer that compares and hashes only the selected keys,
 * using the key type's default comparer, and passes it to LINQ's Distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 相等比较器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="V"></typeparam>
    public sealed class CommonEqualityComparer<T, V> : IEqualityComparer<T>
    {
        /// <summary>
        /// Runs twice per Equals call and once per GetHashCode call, so it should be cheap and
        /// return the same key for the same item.
        /// </summary>
        private Func<T, V> keySelector;
        public CommonEqualityComparer(Func<T, V> keySelector)
        {
            this.keySelector = keySelector;
        }
        public bool Equals(T x, T y)
        {
            return EqualityComparer<V>.Default.Equals(keySelector(x), keySelector(y));
        }
        public int GetHashCode(T obj)
        {
            return EqualityComparer<V>.Default.GetHashCode(keySelector(obj));
        }
    }

    /// <summary>
    /// 去重扩展
    /// </summary>
    public static class DistinctExtensions
    {
        public static IEnumerable<T> Distinct<T, V>(this IEnumerable<T> source, Func<T, V> keySelector)
        {
            return source.Distinct(new CommonEqualityComparer<T, V>(keySelector));
        }
    }
}
