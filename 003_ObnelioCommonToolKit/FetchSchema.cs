namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// 提取数据格式
    /// </summary>
    public enum HttpFormat
    {
        /// <summary>
        /// HTML字符串
        /// </summary>
        Html = 0,
        /// <summary>
        /// JSON 格式
        /// </summary>
        Json = 1,
        /// <summary>
        /// XML 格式
        /// </summary>
        Xml = 2,
        /// <summary>
        /// 未知格式
        /// </summary>
        Unknow = 3
    }
    /// <summary>
    /// 数据库提取模式
    /// </summary>
    public enum FetchSchema
    {
        /// <summary>
        /// 未知
        /// </summary>
        Unknow = 0,
        /// <summary>
        /// 非查询
        /// </summary>
        NonQuery = 10,
        /// <summary>
        /// 可返回标量值的查询
        /// </summary>
        Scalar = 20,
        /// <summary>
        /// 可返回单条记录第一行/第一列 ，提取单条数据用的 KeyValuePair
        /// </summary>
        Record = 30,
        /// <summary>
        /// 返回表格但不含架构，提取多行数据行为第一行的第一列
        /// </summary>
        Table = 40,
        /// <summary>
        /// 多结果集 ，提取多行数据行为所有行
        /// </summary>
        MultiSet = 50,
        /// <summary>
        /// 含XmlSchema架构的查询
        /// </summary>
        XmlData = 80,
        /// <summary>
        /// 仅查询XmlSchema
        /// </summary>
        XmlSchema = 90,
    }
}
