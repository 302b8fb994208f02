using Obnelio.AdoNet.Core;
using Obnelio.Common.ToolKit;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Obnelio.AdoNet.MSSQL
{
    public abstract class ColumnBase
    {      
        /// <summary>
        /// Имя объекта
        /// </summary>
        public string Object_Name { get; set; }

        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        public int Object_Id { get; set; }

        /// <summary>
        /// Имя Колонки
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///  ID типа данных в БД
        /// </summary>
        public long System_Type_Id { get; set; }

        /// <summary>
        /// ID типа данных UDT в БД
        /// </summary>
        public int User_Type_Id { get; set; }

        /// <summary>
        /// Ширина колонки в байтах ( так как под 1 символ выделяется 2 байта, то количество символов можно получить = MaxLenght/2 
        /// </summary>
        public int Max_Length { get; set; }

        /// <summary>
        /// Total number of digits to the left and right of the decimal point
        /// </summary>
        public int Precision { get; set; }

        /// <summary>
        ///  Number of digits to the right of the decimal point
        /// </summary>
        public long Scale { get; set; }

        /// <summary>
        /// Признак правильного xml документа
        /// </summary>
        public bool Is_Xml_Document { get; set; }

        public string SqlTypeName { get; set; }

        /// <summary>
        /// Описание колонки
        /// </summary>
        public string Description { get; set; }

        public SqlDbType SqlDbType
        {
            get
            {
                return SqlDbTypeHelper.GetSqlDbType(this.SqlTypeName);
            }
        }

        /// <summary>
        /// Длина в символах
        /// </summary>
        public int CharacterMaximumLength
        {
            get
            {
                return GetCharacterMaximumLength();
            }
        }

        private int GetCharacterMaximumLength()
        {
            int maxLength = Max_Length;

            // ClrDataType is abstract, so a subclass's type mapping decides which columns count as
            // strings.
            if (this.ClrDataType == typeof(string) && maxLength >= 2)
            {
                // Max_Length is in bytes at two bytes per character, rounded up. For example, 100
                // bytes gives 50 characters and 101 gives 51. Non-string types and lengths below
                // 2, including -1, give -1.
                return (int)Math.Ceiling((Double)maxLength / 2);
            }

            return -1;
        }

        public abstract Type ClrDataType { get; }
    }

    public class ParameterInfo : ColumnBase
    {

        /// <summary>
        /// Параметра ID Хранимой процедуры
        /// </summary>
        public int Parameter_Id { get; set; }

        /// <summary>
        /// Вывод, если True
        /// </summary>
        public bool Is_Output { get; set; }

        public bool IsHasDefaultValue { get; set; }

        /// <summary>
        /// Required only means that no default value is recorded.
        /// </summary>
        public bool IsRequired { get { return !IsHasDefaultValue; } }

        public object DefaultValue { get; set; }

        public override Type ClrDataType
        {
            get
            {
                // Whether a default exists is passed along, so the CLR type can differ for
                // parameters with and without a default.
                return SqlDbTypeHelper.GetClrType(this.SqlTypeName, this.IsHasDefaultValue);
            }
        }

        public string Definition { get; set; }


        /// <summary>
        /// Create SqlParameter from base data
        /// </summary>
        public SqlParameter CreateSqlParameter(Object value)
        {
            SqlParameter prm = new SqlParameter();
            prm.ParameterName = this.Name;
            prm.Direction = this.Is_Output ? ParameterDirection.Output : ParameterDirection.Input;
            prm.SqlDbType = SqlDbTypeHelper.GetSqlDbType(this.SqlTypeName);
            prm.Size = this.Max_Length;
            // These narrowing casts are unchecked, so only the low 8 bits of Precision and Scale
            // are kept.
            prm.Precision = (Byte)this.Precision;
            prm.Scale = (Byte)this.Scale;
            // The default is only a starting value; the steps below overwrite it on every path.
            prm.Value = this.DefaultValue;
            // ручная обрезка важных пробелов
            if (value != null && value.GetType() == typeof(string))
            {
                // Leading and trailing spaces are removed from strings before any conversion, so
                // they never reach the database.
                value = $"{value}".Trim();
            }

            if (this.SqlDbType == SqlDbType.Xml)
            {

                // не забываем, что мы должны отдать XML. Поэтому просто формируем его по заданным правилам 
                var xml = XmlSerializeHelper.TrySerialize(value);
                // When serialization gives null, the value falls through to the ordinary
                // conversion below.
                if (xml != null)
                {
                    prm.Value = xml.ToString();
                    return prm;
                }
            }

            if (this.SqlDbType == SqlDbType.DateTime && value != null && value != DBNull.Value)
            {
                var dateTime = JsonHelper.ConvertObject<DateTime>(value, DateTime.MinValue);
                var mssqldateMinValue = SqlDateTime.MinValue.Value;
                // Dates earlier than the smallest value SQL Server's datetime accepts are clamped
                // to that value. This includes DateTime.MinValue, which is also what the
                // conversion falls back to.
                if (dateTime < mssqldateMinValue)
                {
                    prm.Value = mssqldateMinValue;
                    return prm;
                }
            }

            // Converts to the parameter's CLR type, falling back to DefaultValue when conversion
            // is not possible.
            prm.Value = JsonHelper.ConvertObject(this.ClrDataType, value, this.DefaultValue);

            if (prm.Value == null)
            {
                // ADO.NET represents SQL NULL as DBNull.Value, so a null result is replaced here.
                prm.Value = DBNull.Value;
            }

            return prm;
        }

        public static string SqlScript()
        {
            // sys.types is joined on user_type_id against the parameter's system_type_id. The left
            // joins keep parameters that have no matching type or no MS_Description property, and
            // those get an empty description.
            return @" SELECT  OBJECT_NAME(p.Object_id) as [OBJECT_NAME], p.*, 
            types.[NAME] as [SqlTypeName],
	        ISNULL(ep.[VALUE], '') AS [Description]
	        FROM [SYS].[ALL_PARAMETERS] p    
            LEFT OUTER JOIN [SYS].[TYPES] types 
            ON p.[SYSTEM_TYPE_Id]=types.[user_type_id]     
	        LEFT OUTER JOIN [SYS].[EXTENDED_PROPERTIES] ep 
	        ON (ep.[MAJOR_ID]= p.[OBJECT_ID] AND ep.[MINOR_ID] =p.parameter_id 	  
	        AND ep.[NAME]=N'MS_Description'); ";
        }
    }
}
