namespace Obnelio.AdoNet.MSSQL
{
    /// <summary>
    ///  MS SQLSERVER Database Object Model
    /// </summary>
    public enum DbObjectType
    {
        /// <summary>
        /// Others is value zero, so default(DbObjectType) means Others.
        /// </summary>
        Others,
        SqlProcedure,
        SqlScalarFunction,
        SqlTableFunction,
        View,
        Table,
    }
}
