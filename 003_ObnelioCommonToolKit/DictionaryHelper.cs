/*
 * Flattens an object into a string-keyed dictionary and reads dictionary values with a fallback.
 * ToDictionary tests for a non-generic IDictionary first, then a sequence of string/object pairs,
 * and otherwise reflects public instance properties, so hashtables, ExpandoObjects and anonymous
 * objects all go through one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// 字典工具类
    /// </summary>
    public static class DictionaryHelper
    {
        /// <summary>
        /// 对象（匿名对象、字典、键值对集合）转换为字典，null 为空字典
        /// </summary>
        public static IDictionary<string, object> ToDictionary(this object source, bool ignoreCase)
        {
            var dict = new Dictionary<string, object>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            if (source is IDictionary items)
            {
                // Keys are formatted to strings; keys that collide after formatting, or under
                // ignoreCase, keep the last value written.
                foreach (DictionaryEntry item in items)
                    dict[string.Format("{0}", item.Key)] = item.Value;
            }
            else if (source is IEnumerable<KeyValuePair<string, object>> pairs)
            {
                foreach (var pair in pairs)
                    dict[pair.Key] = pair.Value;
            }
            else if (source != null)
            {
                foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Indexers are skipped because GetValue with no index arguments would throw
                    // for them; static properties are excluded by BindingFlags.Instance.
                    if (property.CanRead && property.GetIndexParameters().Length == 0)
                        dict[property.Name] = property.GetValue(source, null);
                }
            }
            return dict;
        }

        /// <summary>
        /// 取值，键不存在返回默认值
        /// </summary>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, TValue defaultValue = default(TValue))
        {
            TValue value;
            // A null dictionary or null key gives defaultValue instead of throwing.
            return source != null && key != null && source.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
