using System;
using Obnelio.AdoNet.Core;

namespace Obnelio.AdoNet.MSSQL
{
    /// <summary>
    /// Мета данные объекта(таблица, процедура, функция, представление и т.д.) в котором содержатся зарезервированные колонки столбца
    /// </summary>
    public class DbObject : IDbObject
    {
        /// <summary>
        /// Уникальное имя объекта
        /// </summary>
        public string Urn { get; set; }

        /// <summary>
        /// Полное имя объекта
        /// </summary>
        public string SpecificName { get { return string.Format("[{0}].[{1}]", Schema_Name, Object_Name); } }

        /// <summary>
        /// Имя базы
        /// </summary>
        public string Database_Name { get; set; }

        /// <summary>
        /// Имя схемы
        /// </summary>
        public string Schema_Name { get; set; }

        /// <summary>
        /// Имя объекта(таблица, процедура, функция, представление и т.д.)
        /// </summary>
        public string Object_Name { get; set; }

        /// <summary>
        /// Идентификатор объекта в базе данных
        /// </summary>
        public int  Object_Id { get; set; }
     
        /// <summary>
        /// Тип объекта(таблица, процедура, функция, представление и т.д.)
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Описание типа объекта(таблица, процедура, функция, представление и т.д.)
        /// </summary>
        public string Type_Desc { get; set; }
        /// <summary>
        /// Тип объекта(таблица, процедура, функция, представление и т.д.)
        /// </summary>
        public DbObjectType DbObjectType
        {
            // Recomputed from Type on every read, so changing Type changes this value.
            get
            {
                return GetSqlObjectType(this.Type);
            }
        }
        /// <summary>
        /// Тип объекта(таблица, процедура, функция, представление и т.д.)
        /// </summary>
        public string DbObjectTypeName
        {
            get
            {
                return DbObjectType.ToString();
            }
        }
        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime Create_Date { get; set; }
        /// <summary>
        /// Дата модификации
        /// </summary>
        public DateTime Modify_Date { get; set; }
        /// <summary>
        /// Полное описание комманды
        /// </summary>
        public string Definition { get; set; }

        /// <summary>
        /// Null or empty input yields Others. The code is trimmed because sys.objects.type is
        /// char(2), so one-letter codes arrive padded, as in "P ".
        /// </summary>
        public static DbObjectType GetSqlObjectType(string dbObjectType)
        {
            var sqlObjectTypeCode = String.IsNullOrEmpty(dbObjectType) ? String.Empty : dbObjectType.Trim();

            // X (extended procedure) is grouped with P.
            if (Obnelio.Common.ToolKit.StringHelper.IsEqualsAny(sqlObjectTypeCode, new string[] { "P", "X" }, false))
                return DbObjectType.SqlProcedure;
            if (Obnelio.Common.ToolKit.StringHelper.IsEqualsAny(sqlObjectTypeCode, new string[] { "FN" }, false))
                return DbObjectType.SqlScalarFunction;
            if (Obnelio.Common.ToolKit.StringHelper.IsEqualsAny(sqlObjectTypeCode, new string[] { "IF", "TF" }, false))
                return DbObjectType.SqlTableFunction;
            if (Obnelio.Common.ToolKit.StringHelper.IsEqualsAny(sqlObjectTypeCode, new string[] { "V" }, false))
                return DbObjectType.View;
            // S (system table) is reported as a table, like U.
            if (Obnelio.Common.ToolKit.StringHelper.IsEqualsAny(sqlObjectTypeCode, new string[] { "U", "S" }, false))
                return DbObjectType.Table;

            // Unlisted codes, such as triggers or constraints, fall here.
            return DbObjectType.Others;
        }

        /// <summary>
        /// The first branch lists objects that have a module row, which carries their Definition.
        /// Tables have no module row, so the second branch adds them with an empty Definition.
        /// UNION also removes duplicate rows. The ORDER BY sorts the combined result.
        /// </summary>
        public static string SqlScript()
        {
            return @" 
            SELECT DB_NAME() as [Database_Name],  sm.[OBJECT_ID], 
            o.[SCHEMA_ID], SCHEMA_NAME(o.[schema_id]) as [SCHEMA_NAME],
            OBJECT_NAME(sm.[object_id]) AS [OBJECT_NAME],  sm.[DEFINITION],
            o.[TYPE], o.[TYPE_DESC], o.[CREATE_DATE], o.[MODIFY_DATE]
            FROM [sys].[sql_modules] AS sm
            JOIN [sys].[objects] AS o ON sm.[object_id] = o.[object_id]
           
            union
            SELECT DB_NAME() as [Database_Name],  sm.[OBJECT_ID], 
            o.[SCHEMA_ID], SCHEMA_NAME(o.[schema_id]) as [SCHEMA_NAME],
            OBJECT_NAME(sm.[object_id]) AS [OBJECT_NAME],  '' as [DEFINITION],
            o.[TYPE], o.[TYPE_DESC], o.[CREATE_DATE], o.[MODIFY_DATE]
            FROM [sys].[tables] AS sm
            JOIN [sys].[objects] AS o ON sm.[object_id] = o.[object_id] 
            ORDER BY  DB_NAME(), SCHEMA_NAME(o.[schema_id]), OBJECT_NAME(sm.[object_id])
";
        }
    }
}
