/*
 * Converts loosely typed values, such as database column values and whole rows, into requested
 * .NET types, and serializes objects to JSON. ConvertObject tries a chain of cheap special cases
 * before falling back to a JSON round trip through one shared serializer; ConvertArray applies it
 * to each row, and both conversion and TrySerialize swallow failures unless asked to rethrow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// JSON 转换工具类
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Because nulls are ignored, null source members are not written, and the target keeps its
        /// own initial values for them.
        /// </summary>
        static readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        /// <summary>
        /// 转换为指定类型，DBNull 与 null 返回默认值
        /// </summary>
        public static T ConvertObject<T>(object value, T defaultValue = default(T), bool isThrowException = false)
        {
            return (T)ConvertObject(typeof(T), value, defaultValue, isThrowException);
        }

        /// <summary>
        /// 转换为指定类型：简单类型用 Convert（T-SQL 的 bit 1/0 与 0x 十六进制也可），其他类型经 JSON 转换
        /// </summary>
        public static object ConvertObject(Type type, object value, object defaultValue, bool isThrowException = false)
        {
            if (value == null || value is DBNull)
                return defaultValue;
            try
            {
                // Nullable targets convert to their underlying type, so "5" for int? goes through
                // Convert.ChangeType as int.
                var target = Nullable.GetUnderlyingType(type) ?? type;
                if (target.IsInstanceOfType(value))
                    return value;
                if (target == typeof(Guid))
                    return Guid.Parse(value.ToString());
                // T-SQL bit text: the string "1" gives true and "0" false; other values fall
                // through to Convert.ChangeType.
                if (target == typeof(bool) && (value.Equals("1") || value.Equals("0")))
                    return value.Equals("1");
                if (target == typeof(byte[]) && value is string hex && hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return ByteContertHelper.StringToByteArray(hex);
                if (target.IsEnum)
                    return Enum.Parse(target, value.ToString(), true);
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                    return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                // Anything else, such as a dictionary row into an entity, is written to a JToken
                // and read back as the requested type.
                return JToken.FromObject(value, _serializer).ToObject(type, _serializer);
            }
            catch
            {
                // Any failure in the chain, a bad parse or cast included, yields defaultValue
                // unless isThrowException is set.
                if (isThrowException)
                    throw;
                return defaultValue;
            }
        }

        /// <summary>
        /// 行集合转换为实体集合
        /// </summary>
        public static IEnumerable<T> ConvertArray<T>(this IEnumerable<IDictionary<string, object>> rows, bool isThrowException = false)
        {
            return rows == null ? new List<T>() : rows.Select(r => ConvertObject<T>(r, default(T), isThrowException)).ToList();
        }

        /// <summary>
        /// 序列化为 JSON 字符串，失败返回 null
        /// </summary>
        public static string TrySerialize(object source, JsonSerializerSettings settings = null, bool isThrowException = false)
        {
            try
            {
                return JsonConvert.SerializeObject(source, settings);
            }
            catch
            {
                if (isThrowException)
                    throw;
                return null;
            }
        }
    }
}
