/*
 * String helpers built on ordinal comparison, regular expressions and string.Join; most return an
 * empty result or false for null input rather than throwing, and the two comparison methods take
 * an ignoreCase flag that switches to OrdinalIgnoreCase or RegexOptions.IgnoreCase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// 字符串工具类
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// 转换为单行：换行与连续空白合并为一个空格
        /// </summary>
        public static string ToSingleLine(this string source)
        {
            // \s+ also matches tabs, CR and LF, so "a\r\n  b " becomes "a b".
            return source == null ? string.Empty : Regex.Replace(source, @"\s+", " ").Trim();
        }

        /// <summary>
        /// 比较两个字符串
        /// </summary>
        public static bool IsEquals(this string source, string value, bool ignoreCase)
        {
            return string.Equals(source, value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// 是否等于其中任一字符串
        /// </summary>
        public static bool IsEqualsAny(string source, IEnumerable<string> values, bool ignoreCase)
        {
            // A null entry in values matches a null source, since string.Equals treats two nulls
            // as equal.
            return values != null && values.Any(v => IsEquals(source, v, ignoreCase));
        }

        /// <summary>
        /// 按字符分割
        /// </summary>
        public static string[] SplitString(string source, char separator)
        {
            return source == null ? new string[0] : source.Split(separator);
        }

        /// <summary>
        /// 按字符串分割
        /// </summary>
        public static string[] SplitString(string source, string separator, bool ignoreCase)
        {
            // The separator is escaped so characters such as . or | split literally; going through
            // Regex is what allows case-insensitive separators, e.g. "aANDbandc" split on "and"
            // with ignoreCase gives a, b and c.
            return source == null ? new string[0] : Regex.Split(source, Regex.Escape(separator), ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        /// <summary>
        /// 以分隔符连接
        /// </summary>
        public static string StringConcate(IEnumerable<string> values, string separator)
        {
            return values == null ? string.Empty : string.Join(separator, values);
        }

        /// <summary>
        /// 去除首尾空白后是否含空白字符
        /// </summary>
        public static bool IsHasWhiteSpace(this string source)
        {
            // Only interior whitespace counts: " ab " gives false, "a b" gives true.
            return source != null && source.Trim().Any(char.IsWhiteSpace);
        }
    }
}
