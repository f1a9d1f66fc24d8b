/*
 * Builds string-keyed dictionaries that compare keys ordinally while ignoring case, so "Foo" and
 * "FOO" share one entry; the overload taking a capacity also presizes the table.
 */
using System;
using System.Collections.Generic;

namespace GustFront
{
    /// <summary>
    /// コレクションの作成を補助します。
    /// </summary>
    internal static class CollectionUtil
    {
        /// <summary>
        /// キーの大文字と小文字を区別しない連想配列を作成します。
        /// </summary>
        internal static Dictionary<string, T> CreateCaseInsensitiveDictionary<T>()
        {
            // OrdinalIgnoreCase applies no culture rules, so lookups do not change with the
            // current culture.
            return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 初期容量を指定して、キーの大文字と小文字を区別しない連想配列を作成します。
        /// </summary>
        /// <param name="capacity">初期容量。</param>
        internal static Dictionary<string, T> CreateCaseInsensitiveDictionary<T>(int capacity)
        {
            return new Dictionary<string, T>(capacity, StringComparer.OrdinalIgnoreCase);
        }
    }
}
