/*
 * Provides ordinal, case-insensitive string equality, plus forward and backward linear searches
 * over an IList that are built on it, so lists of names can be searched the same way as the
 * case-insensitive dictionaries.
 */
using System;
using System.Collections.Generic;

namespace GustFront
{
    /// <summary>
    /// 大文字と小文字を区別しない文字列の比較を提供します。
    /// </summary>
    internal static class Util
    {
        /// <summary>
        /// 2 つの文字列が大文字と小文字を区別せずに等しいかどうかを判定します。
        /// </summary>
        internal static bool CaseInsensitiveEquals(string a, string b)
        {
            // string.Equals treats two nulls as equal and null against non-null as unequal, so
            // null entries or values do not throw.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 指定した文字列がリストに含まれているかどうかを、大文字と小文字を区別せずに判定します。
        /// </summary>
        internal static bool CaseInsensitiveContains(IList<string> list, string value)
        {
            return CaseInsensitiveIndexOf(list, value) != -1;
        }

        /// <summary>
        /// 指定した文字列が最初に現れるインデックスを取得します。見つからなければ -1。
        /// </summary>
        internal static int CaseInsensitiveIndexOf(IList<string> list, string value)
        {
            // The scan is linear; an empty list returns -1 at once.
            for (int i = 0; i < list.Count; i++)
            {
                if (CaseInsensitiveEquals(list[i], value))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// 指定した文字列が最後に現れるインデックスを取得します。見つからなければ -1。
        /// </summary>
        internal static int CaseInsensitiveLastIndexOf(IList<string> list, string value)
        {
            // With duplicates, the results differ from the forward search: for {"a", "B", "b"} and
            // "b", CaseInsensitiveIndexOf returns 1 and this method returns 2.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (CaseInsensitiveEquals(list[i], value))
                    return i;
            }
            return -1;
        }
    }
}
