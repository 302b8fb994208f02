/*
 * Reads a named entry from the connectionStrings section and throws ConfigurationErrorsException
 * with the name when the entry is absent, so callers never get null back.
 */
using System.Configuration;

namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// 配置工具类
    /// </summary>
    public static class ConfigurationHelper
    {
        /// <summary>
        /// 从配置文件 connectionStrings 读取连接字符串
        /// </summary>
        public static string GetConnectionStringFromConfig(string name)
        {
            var setting = ConfigurationManager.ConnectionStrings[name];
            if (setting == null)
                throw new ConfigurationErrorsException(string.Format("Connection string \"{0}\" is not found in the configuration file.", name));
            return setting.ConnectionString;
        }
    }
}
