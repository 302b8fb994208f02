/*
 * Reflection helpers that read an attribute off a type and test whether a type derives from a
 * given open generic class.
 */
using System;
using System.Linq;

namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// 类型工具类
    /// </summary>
    public static class TypeHelper
    {
        /// <summary>
        /// 获取类型的特性（含继承）
        /// </summary>
        public static T GetAttribute<T>(this Type type) where T : Attribute
        {
            // Inherited attributes are included; with several matches the first is taken, and none
            // gives null.
            return (T)type.GetCustomAttributes(typeof(T), true).FirstOrDefault();
        }

        /// <summary>
        /// 是否可赋值给开放泛型类型，例如 DbmsDataSource&lt;,&gt;
        /// </summary>
        public static bool IsAssignableToGenericType(this Type givenType, Type genericType)
        {
            // Only the base-class chain is walked, starting from the type itself, so an interface
            // definition never matches.
            for (var type = givenType; type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == genericType)
                    return true;
            }
            return false;
        }
    }
}
