/*
 * Reads the ADO.NET data providers registered with DbProviderFactories and returns them as
 * DbFactoryInfo objects. GetAllDbFactoryInfo turns the provider table into a collection and
 * converts it to DbFactoryInfo through JsonHelper.
 */
using Obnelio.Common.ToolKit;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Obnelio.AdoNet.Core
{
    /// <summary>
    /// 数据库提供程序
    /// </summary>
    public class DbFactoryInfo
    {
        /// <summary>
        /// 提供程序的名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 数据提供程序的说明
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// 无区域性依赖的模型名称
        /// </summary>
        public string InvariantName { get; set; }
        /// <summary>
        /// 提供程序的程序集限定名称
        /// </summary>
        public string AssemblyQualifiedName { get; set; }

        /// <summary>
        /// 获取所有数据库连接提供程序
        /// </summary>
        /// <returns>IEnumerable{DbFactoryInfo}.</returns>
        public static IEnumerable<DbFactoryInfo> GetAllDbFactoryInfo()
        {
            // GetFactoryClasses returns a DataTable listing the registered providers, and the
            // using block disposes it once the return value has been built.
            using (var dt = DbProviderFactories.GetFactoryClasses())
            {
                // ToList runs the conversion while the table is still open, and a new empty list
                // is passed as ConvertObject's second argument.
                return JsonHelper.ConvertObject<IEnumerable<DbFactoryInfo>>(dt.ToCollection(), new List<DbFactoryInfo>(), false).ToList();
            }

        }
    }
}
