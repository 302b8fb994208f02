/*
 * Runs commands against SQL Server, maps their results, and converts between SQL Server type
 * names, SqlDbType and CLR types. MsSqlDataSource turns input and output value objects into
 * SqlParameter lists and runs the text through private wrappers that forward to the inherited
 * execution methods. It also holds a DbMetadata instance that resolves stored routines and their
 * parameters. FetchMultiSet is the result type for commands that return several result sets:
 * GetDataAsync fills a DataSet, stores each table under its index as a string key and records
 * TableCount, which the index lookups depend on. SqlDbTypeHelper holds static type conversions.
 */
namespace Obnelio.AdoNet.MSSQL
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Data.Sql;
    using System.Data;
    using System.Linq;
    using System.Xml.Linq;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;
    using System.Web;

    using Newtonsoft.Json;

    using Obnelio.Common.ToolKit;
    using Obnelio.AdoNet.Core;

    /// <summary>
    /// SQL Server data source bound to SqlClientFactory and SqlParameter, tagged with the SqlClient
    /// provider invariant name. Its constructor is protected, so outside code obtains instances
    /// through Create.
    /// </summary>
    [DataSourceInfo("System.Data.SqlClient")]
    [Guid("7B57FC7C-DC55-4265-A2E6-FEECAA7B91A5")]
    
    public class MsSqlDataSource : DbmsDataSource<SqlClientFactory, SqlParameter>
    {

        /// <summary>
        /// Each SqlScript method follows the same steps: input parameters come from inputValues,
        /// output parameters are appended from outputValues, and the script runs as
        /// CommandType.Text. This one returns the count reported by the non-query execution.
        /// </summary>
        public virtual async Task<int> SqlScriptNonQuery(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            // A null outputValues adds no output parameters, so a script with no OUT variables
            // only needs inputValues.
            if (outputValues != null)
            {
                // AppendParameters returns a new sequence that is assigned back to p, so the input
                // parameters come first and the output parameters follow.
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            // The call resolves to the private wrapper further down, which forwards to the base
            // SqlNonQuery.
            return await SqlNonQuery(CommandType.Text, sqlScript, p, options);
        }

        /// <summary>
        /// Typed scalar variant. The first column of the first row is converted to T by the base
        /// SqlScalar.
        /// </summary>
        public virtual async Task<T> SqlScriptScalar<T>(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlScalar<T>(CommandType.Text, sqlScript, p, options);
        }

        /// <summary>
        /// Untyped scalar variant. The result comes back as dynamic, with no conversion target.
        /// </summary>
        public virtual async Task<dynamic> SqlScriptScalar(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlScalar(CommandType.Text, sqlScript, p, options);
        }

        /// <summary>
        /// Returns a FetchNonQuery wrapper instead of a bare int, so the caller receives the base
        /// fetch result type.
        /// </summary>
        public virtual async Task<FetchNonQuery> SqlScriptFetchNonQuery(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlFetchNonQuery(CommandType.Text, sqlScript, p, options);
        }

        public virtual async Task<FetchScalar> SqlScriptFetchScalar(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlFetchScalar(CommandType.Text, sqlScript, p, options);
        }

        public virtual async Task<FetchRecord> SqlScriptFetchRecord(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlFetchRecord(CommandType.Text, sqlScript, p, options);
        }

        /// <summary>
        /// Fetches the result as a FetchTable. The typed overloads below map the rows to entity
        /// types instead.
        /// </summary>
        public virtual async Task<FetchTable> SqlScriptFetchTable(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlFetchTable(CommandType.Text, sqlScript, p, options);
        }

        /// <summary>
        /// General form where the caller picks the fetch result type. TFetchResult needs a
        /// parameterless constructor because the base SqlFetch creates it.
        /// </summary>
        public virtual async Task<TFetchResult> SqlScriptFetch<TFetchResult, TData>(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
            where TFetchResult : DbFetchResult<TData>, new()
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlFetch<TFetchResult, TData>(CommandType.Text, sqlScript, p, options);
        }

        /// <summary>
        /// Maps a single record to TEntity through the base SqlFetchRecord.
        /// </summary>
        public virtual async Task<TEntity> SqlScriptFetchRecord<TEntity>(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlFetchRecord<TEntity>(CommandType.Text, sqlScript, p, options);
        }

        /// <summary>
        /// Maps every row to TEntity through the base SqlFetchTable.
        /// </summary>
        public virtual async Task<IEnumerable<TEntity>> SqlScriptFetchTable<TEntity>(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlFetchTable<TEntity>(CommandType.Text, sqlScript, p, options);

        }

        /// <summary>
        /// Without output values the raw inputValues object goes to the string/object SqlFetch
        /// overload, and the base class builds the parameters from it.
        /// </summary>
        public virtual async Task<FetchMultiSet> SqlFetchMultiSet(string sqlScript, object inputValues = null, DbCommandOptions options = null)
        {
            return await SqlFetch<FetchMultiSet, Dictionary<string, SingleTable>>(sqlScript, inputValues, options);
        }

        /// <summary>
        /// With output values the parameters are built here, as in the SqlScript methods, and the
        /// command runs through SqlFetchSet.
        /// </summary>
        public virtual async Task<FetchMultiSet> SqlFetchMultiSet(string sqlScript, object inputValues, object outputValues, DbCommandOptions options = null)
        {
            var p = CreateDbParameters(ParameterDirection.Input, inputValues);
            if (outputValues != null)
            {
                p = AppendParameters(p, ParameterDirection.Output, outputValues);
            }

            return await SqlFetchSet<FetchMultiSet, Dictionary<string, SingleTable>>(CommandType.Text, sqlScript, p, options);
        }

        #region Overrides of AdoDataSource

        /// <summary>
        /// Assigned once in the constructor body; the private setter keeps callers from replacing
        /// it.
        /// </summary>
        public DbMetadata MetaInfo
        {
            get; private set;
        } 

        /// <summary>
        /// Passes its own type to the base constructor and then builds the metadata around this
        /// instance. MetaInfo is therefore still null while the base constructor runs.
        /// </summary>
        protected MsSqlDataSource(string nameOrConnectionString)
            : base(typeof(MsSqlDataSource), nameOrConnectionString)
        {
            MetaInfo = new DbMetadata(this);

        }
        public override void RefreshMetadata()
        {
            // MetaInfo is null until the constructor body has run, so any earlier call is skipped
            // instead of throwing.
            if (MetaInfo !=null)
            {
                MetaInfo.Refresh();
            }
        }

        public override async Task<DateTime> GetUtcDateTime()
        {
            // GETUTCDATE reads the database server's clock, not the application host's clock.
            return await SqlScalar<DateTime>("SELECT GETUTCDATE()");
        }

        /// <summary>
        /// Gets the current date time on server.
        /// </summary>
        /// <returns>Task&lt;DateTime&gt;.</returns>
        public override async Task<DateTime> GetLocalDateTime()
        {
            // GETDATE uses the server's local time zone, so the value can differ from the UTC
            // value above and from DateTime.Now on the application host.
            return await SqlScalar<DateTime>("SELECT GETDATE()");
        }


        public override string GetConnectionStringInfo()
        {
            // The builder parses the stored connection string so that a single key can be replaced
            // and the string rebuilt by ToString.
            var csb = new SqlConnectionStringBuilder(_connectionString);
            // A non-empty password is masked with " * " so the result can be shown or logged. An
            // empty password is left unchanged.
            if (!string.IsNullOrEmpty(csb.Password))
            {
                csb.Password = " * ";
            }

            return csb.ToString();
        }

        public override SqlParameter CreateDbParameter(ParameterDirection direction, string name, object value)
        {
            // DbProvider is the SqlClientFactory instance, so the cast to SqlParameter holds.
            var p = (SqlParameter)DbProvider.CreateParameter();
            p.Direction = direction;
            // string.Format turns a null name into an empty string before Trim runs, so a null
            // name yields "" instead of a NullReferenceException. For example, " @id " becomes
            // "@id".
            p.ParameterName = string.Format("{0}", name).Trim();
            p.Value = value;
            // SqlClient sends DBNull.Value as SQL NULL, while a null Value leaves the parameter
            // without a value. Null inputs are therefore mapped here.
            if (p.Value == null)
            {
                p.Value = DBNull.Value;
            }
            return p;
        }

        public override IEnumerable<SqlParameter> CreateSqlRoutineParameters(object inputValues, DbCommandOptions options, ref string specificName)
        {
            // Resolves the routine named by specificName through the cached metadata.
            SqlRoutine routine = MetaInfo.FindDbObject<SqlRoutine>(specificName, true);
            // Through the ref parameter the caller receives the routine's command text to execute,
            // in place of the name it passed in.
            specificName = routine.SqlCommand;


            // Default name for the return-value parameter. SqlProceduredOptions can override it.
            string returnParameterName = "_return";

            if (options != null && options is SqlProceduredOptions)
            {
                returnParameterName = (options as SqlProceduredOptions).ReturnParameterName;
            }

            // The input object is turned into a dictionary and the routine builds its parameter
            // list from it, adding the return parameter under the chosen name.
            return routine.BuildParameters(inputValues.ToDictionary(true), returnParameterName);
        }

        /// <summary>
        /// Outside a web request (HttpContext.Current is null) every call builds a new instance.
        /// Inside a request the instance is taken from HttpRuntime.Cache through FromWebCache, kept
        /// for cacheDurationSeconds (600 by default, which is ten minutes).
        /// </summary>
        public static MsSqlDataSource Create(string nameOrConnectionString, int cacheDurationSeconds = 600)
        {
            if (HttpContext.Current == null)
            {
                return new MsSqlDataSource(nameOrConnectionString);
            }

            return AdoDataSourceExtensions.FromWebCache<MsSqlDataSource, SqlClientFactory, SqlParameter >(
                nameOrConnectionString,
                HttpRuntime.Cache,
                cacheDurationSeconds);
        }



        // Объявление этих методов запрещает использовать методы базового класса напрямую

        Task<int> SqlNonQuery(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options) { return base.SqlNonQuery(commandType, commandText, parameters, options); }
       
        /// <summary>
        /// Each of these wrappers is private and passes its arguments unchanged to the base method
        /// with the same signature. The public methods above call the base through them.
        /// </summary>
        Task<T> SqlScalar<T>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options) { return base.SqlScalar<T>(commandType, commandText, parameters, options); }

        Task<TFetchResult> SqlFetch<TFetchResult, TData>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options)
            where TFetchResult : DbFetchResult<TData>, new() { return base.SqlFetch<TFetchResult, TData>(commandType, commandText, parameters, options); }

        Task<TEntity> SqlFetchRecord<TEntity>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options) { return base.SqlFetchRecord<TEntity>(commandType, commandText, parameters, options); }

        Task<IEnumerable<TEntity>> SqlFetchTable<TEntity>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options) { return base.SqlFetchTable<TEntity>(commandType, commandText, parameters, options); }

        /// <summary>
        /// Overload that takes the raw input object and lets the base method build the parameters.
        /// </summary>
        Task<TFetchResult> SqlFetch<TFetchResult, TData>(string commandText, object inputValues, DbCommandOptions options)
            where TFetchResult : DbFetchResult<TData>, new() { return base.SqlFetch<TFetchResult, TData>(commandText, inputValues, options); }

        /// <summary>
        /// Has a different name but forwards to base.SqlFetch. SqlFetchMultiSet uses it when it has
        /// already built the parameter list.
        /// </summary>
        Task<TFetchResult> SqlFetchSet<TFetchResult, TData>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options)
        where TFetchResult : DbFetchResult<TData>, new() { return base.SqlFetch<TFetchResult, TData>(commandType, commandText, parameters, options); }
        #endregion
    }

    /// <summary>
    /// Fetch result that holds every result set of one command, keyed "0", "1", … in the order the
    /// server returns them.
    /// </summary>
    public class FetchMultiSet : DbFetchResult<Dictionary<string, SingleTable>>
    {
        /// <summary>
        /// Количество табл. в наборе данных после успешного выполнения SqlFetchMultiSet
        /// </summary>
        public int TableCount
        {
            // Set at the end of GetDataAsync. Until data has been fetched it stays 0, and every
            // index lookup with isThrowNotFound true then throws.
            get; protected set;
        }

        public FetchMultiSet()
        {
            // Marks the result as a multi-set fetch for the base class.
            FetchSchema = FetchSchema.MultiSet;
        }

        #region Overrides of DbFetchResult<Dictionary<string,SingleTable>>

        public override async Task<Dictionary<string, SingleTable>> GetDataAsync( AdoDataSource datasource, DbCommand command)
        {
            var result = new Dictionary<string, SingleTable>();

            // DataAdapter.Fill is synchronous, so it runs on a pool thread. The await ensures that
            // result and TableCount are complete before the method returns.
            await Task.Factory.StartNew(() =>
            {
                using (var ds = new DataSet())
                {
                    using (var da = datasource.GetDbProvider().CreateDataAdapter())
                    {
                        // The adapter runs the command that the base class has already prepared
                        // with its parameters.
                        da.SelectCommand = command;
                        // Fill adds one DataTable to the DataSet for each result set the command
                        // returns.
                        da.Fill(ds);
                    }

                    int i = 0;
                    for (i = 0; i < ds.Tables.Count; i++)
                    {
                        var singleTable = new SingleTable();

                        // Each DataTable is disposed once its contents have been passed to
                        // FillFromData. The DataSet is disposed when the outer block ends.
                        using (DataTable dt = ds.Tables[i])
                        {
                            singleTable.FillFromData(dt);
                        }

                        // The key is the zero-based position. With three result sets, for example,
                        // the keys are "0", "1" and "2".
                        result.Add(string.Format("{0}", i), singleTable);
                    }

                    // After the loop i equals ds.Tables.Count. In the example above TableCount
                    // becomes 3, and it is 0 when no result set came back.
                    TableCount = i; 
                }

            });

            return result;
        }
        #endregion

        /// <summary>
        /// Получение единичного набора записей из результатированного набора данных
        /// по его имени.
        /// </summary>
        /// <typeparam name="T">Тип сущности, в которую отображается набор записей</typeparam>
        /// <param name="key">Имя таблицы</param>
        /// <param name="isThrowNotFound"></param>
        /// <exception cref="System.ArgumentException">
        /// Если набор данных с указанным именем не найден в результирующем наборе и 
        /// isThrowNotFound = true
        /// </exception>
        public IEnumerable<T> TableAs<T>(string key, bool isThrowNotFound = true  )
        {
            // The null-conditional call turns a missing table (when isThrowNotFound is false) into
            // a null sequence instead of an exception.
            return GetSingleTable(key, isThrowNotFound)?.Rows.ConvertArray<T>(false);
        }

        /// <summary>
        /// Same as the name-based overload, but selects the table by position through the index
        /// lookup below.
        /// </summary>
        public IEnumerable<T> TableAs<T>(int tableIndex = 0, bool isThrowNotFound = true )
        {
            return GetSingleTable(tableIndex, isThrowNotFound)?.Rows.ConvertArray<T>(false);
        }


        /// <summary>
        /// Получение единичного набора записей из результатированного набора данных
        /// по его имени.
        /// </summary>
        /// <param name="key">Имя таблицы</param>
        /// <param name="isThrowNotFound"></param>
        /// <returns>
        /// Если набор записей с указанным именем отсутствует и isThrowNotFound = false,
        /// то возвращается null.
        /// </returns>
        /// <exception cref="System.ArgumentException">
        /// Если набор данных с указанным именем не найден в результирующем наборе и 
        /// isThrowNotFound = true
        /// </exception>
        public SingleTable GetSingleTable(string key, bool isThrowNotFound = true)
        {
            // Keys are the index strings written by GetDataAsync, so the "name" here is "0", "1"
            // and so on, not a server-side table name.
            SingleTable set = Data.GetValue(key);
            
            // If the lookup yields null and isThrowNotFound is false, null is returned.
            if (null == set)
            {
                if (isThrowNotFound)
                {
                    throw new ArgumentException(
                        String.Format("Набор данных с именем \"{0}\" не найден", key), "key");
                }
            }
            return set;
        }

        /// <summary>
        /// Получение единичного набора записей из результатированного набора данных
        /// по его индксу.
        /// </summary>
        /// <param name="tableIndex">Индекс таблицы</param>
        /// <param name="isThrowNotFound"></param>
        /// <returns>
        /// Если набор записей с указанным индексом отсутствует и isThrowNotFound = false,
        /// то возвращается последний набор.
        /// </returns>
        /// <exception cref="System.ArgumentException">
        /// Если набор данных с указанным индексом не найден в результирующем наборе (tableIndex) и 
        /// isThrowNotFound = true
        /// </exception>
        public SingleTable GetSingleTable(int tableIndex=0, bool isThrowNotFound = true)
        {
            // A negative index is clamped to 0, so -5 selects the first table.
            if(tableIndex<0){ tableIndex = 0;} 
            // With TableCount 3, index 3 or higher throws here when isThrowNotFound is true.
            if (isThrowNotFound && tableIndex >= TableCount)
            {
                throw new ArgumentException(
                    String.Format("Набор данных с индексом \"{0}\" не найден. Набор данных содержит {1} табл.", tableIndex, TableCount),
                    "tableIndex");
            }

            // With isThrowNotFound false an index past the end falls back to the last table: index
            // 7 with TableCount 3 becomes 2. With TableCount 0 it becomes -1.
            if (tableIndex >= TableCount)
            {
                tableIndex = TableCount - 1;
            }

            // Picks the entry at that position as the dictionary enumerates. For index -1,
            // ElementAtOrDefault returns the default pair, so Value is null.
            return Data.ElementAtOrDefault(tableIndex).Value ;
           
        }


    }

    // http://msdn.microsoft.com/en-us/library/cc716729%28v=vs.110%29.aspx

    internal static class SqlDbTypeHelper
    {
        /// <summary>
        /// Является ли тип GUID.
        /// </summary>
        /// <param name="sqlDbType">The data type.</param>
        /// <returns><c>true</c> if is GUID; otherwise, <c>false</c>.</returns>
        public static bool IsGuid(SqlDbType sqlDbType)
        {
            // Only UniqueIdentifier counts as a GUID type.
            return sqlDbType == SqlDbType.UniqueIdentifier;
        }

        public static bool IsNumeric(SqlDbType sqlDbType)
        {

            // Nine integer, floating-point, decimal and money types count as numeric. Bit and the
            // date/time types do not.
            switch (sqlDbType)
            {
                case SqlDbType.BigInt:

                case SqlDbType.Decimal:

                case SqlDbType.Float:

                case SqlDbType.Int:

                case SqlDbType.Money:

                case SqlDbType.Real:

                case SqlDbType.SmallInt:

                case SqlDbType.SmallMoney:

                case SqlDbType.TinyInt:
                    {
                        return true;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

    

        public static SqlDbType ConvertToSqlDbType(Type type)
        {
            //Данный метод пользует "хитрым" методом. Сначала конвертирует Тип=.NET в DbType => SqlDbType 
            // Чтобы не грубить, то выясняем, кокой тип поддерживается для SqlParameter-а
            var p = new SqlParameter();

            // The converter for the DbType enum parses enum member names from strings.
            var dbTypeConverter = TypeDescriptor.GetConverter(p.DbType);

            if (dbTypeConverter.CanConvertFrom(type))
            {
                // The CLR type's short name is parsed as a DbType member name, and setting DbType
                // on the SqlParameter updates its SqlDbType. For example, Int32 becomes
                // DbType.Int32 and then SqlDbType.Int, and Guid becomes UniqueIdentifier.
                p.DbType = (DbType)dbTypeConverter.ConvertFrom(type.Name);
            }
            else
            {
                try
                {
                    // The same name-based parse. A name with no DbType member, such as
                    // "Nullable`1" for int?, throws.
                    p.DbType = (DbType)dbTypeConverter.ConvertFrom(type.Name);
                }
                catch 
                {
                    // Any conversion failure in this branch maps to Variant.
                    return SqlDbType.Variant;
                }
                
            }

            return p.SqlDbType;
        }

        /// <summary>
        /// Преобразует строковое представление типа Sql-а в концепцию SqlDbType
        /// </summary>
        /// <param name="sqlDbTypeName">Имя типа, извлеченного из схемы</param>
        /// <returns>Либо SqlDbType, соответствующий sqlDbTypeName, либо SqlDbType.Variant</returns>
        public static SqlDbType GetSqlDbType(string sqlDbTypeName)
        {
            // Null or empty names map to Variant, the same fallback used for unknown names.
            if (string.IsNullOrEmpty(sqlDbTypeName)) {return SqlDbType.Variant; }

            // sysname has no SqlDbType member of its own, so it maps to NVarChar here.
            if (sqlDbTypeName.ToLower().Equals("sysname"))
            {
                return SqlDbType.NVarChar;
            }

            // numeric has no member of its own either, so it maps to Decimal here. These two
            // checks lowercase the raw name without trimming it, while the loop below trims it.
            if (sqlDbTypeName.ToLower().Equals("numeric"))
            {
                return SqlDbType.Decimal;
            }

            // Case-insensitive match against the enum member names, so "datetime2" gives DateTime2
            // and "int" gives Int.
            foreach (SqlDbType type in Enum.GetValues(typeof(SqlDbType)))
            {
                if (type.ToString().Equals(sqlDbTypeName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    return type;
                }
            }

            // Names with no matching member, for example "geography", end up as Variant.
            return SqlDbType.Variant;
        }

        public static Type GetClrType(string sqlDbTypeName, bool isNullable)
        {
            // Null or empty names map to object.
            if (string.IsNullOrEmpty(sqlDbTypeName)) { return typeof(object); }

            if (sqlDbTypeName.ToLower().Equals("numeric"))
            {
                return isNullable ? typeof(decimal?) : typeof(decimal);
            }

            // Goes through the name-to-SqlDbType step, so an unknown name becomes Variant and then
            // object. For example, "bigint" with isNullable true gives long?.
            return ConvertToClrType(SqlDbTypeHelper.GetSqlDbType(sqlDbTypeName), isNullable);
        }
        /// <summary>
        /// Converts the SQL type to the matching CLR type.
        /// </summary>
        /// <param name="sqlDbType">Type of the SQL.</param>
        /// <param name="isNullable">Whether a nullable type is wanted.</param>
        /// <returns>Type.</returns>
        public static Type ConvertToClrType(SqlDbType sqlDbType, bool isNullable)
        {
            // Value types return their Nullable form when isNullable is true. Reference types
            // (byte[], string, XElement, object, DataTable) are returned the same way either way.
            switch (sqlDbType)
            {
                case SqlDbType.BigInt:
                    {
                        return isNullable ? typeof(long?) : typeof(long);
                    }

                case SqlDbType.Binary:

                case SqlDbType.Image:

                case SqlDbType.Timestamp:

                case SqlDbType.VarBinary:
                    {
                        return typeof(byte[]);
                    }

                case SqlDbType.Bit:
                    {
                        return isNullable ? typeof(bool?) : typeof(bool);
                    }

                case SqlDbType.Char:

                case SqlDbType.NChar:

                case SqlDbType.NText:

                case SqlDbType.NVarChar:

                case SqlDbType.Text:

                case SqlDbType.VarChar:
                    {
                        return typeof(string);
                    }

                case SqlDbType.Xml:
                    {
                        return typeof(XElement);
                    }

                case SqlDbType.DateTime:

                case SqlDbType.SmallDateTime:

                case SqlDbType.Date:

                case SqlDbType.DateTime2:
                    {
                        return isNullable ? typeof(DateTime?) : typeof(DateTime);
                    }

                case SqlDbType.Time:
                    {
                        return isNullable ? typeof(TimeSpan?) : typeof(TimeSpan);
                    }

                case SqlDbType.Decimal:

                case SqlDbType.Money:

                case SqlDbType.SmallMoney:
                    {
                        return isNullable ? typeof(decimal?) : typeof(decimal);
                    }

                case SqlDbType.Float:
                    {
                        return isNullable ? typeof(double?) : typeof(double);
                    }

                case SqlDbType.Int:
                    {
                        return isNullable ? typeof(int?) : typeof(int);
                    }

                case SqlDbType.Real:
                    {
                        return isNullable ? typeof(float?) :  typeof(float);
                    }

                case SqlDbType.UniqueIdentifier:
                    {
                        return isNullable ? typeof(Guid?) : typeof(Guid);
                    }

                case SqlDbType.SmallInt:
                    {
                        return isNullable ? typeof(Int16?) : typeof(Int16);
                    }

                case SqlDbType.TinyInt:
                    {
                        return isNullable ? typeof(byte?) : typeof(byte);
                    }

                case SqlDbType.Variant:

                case SqlDbType.Udt:
                    {
                        return typeof(object);
                    }

                // Structured (table-valued) parameters map to DataTable.
                case SqlDbType.Structured:
                    {
                        return typeof(DataTable);
                    }

                case SqlDbType.DateTimeOffset:
                    {
                        return isNullable ? typeof(DateTimeOffset?) : typeof(DateTimeOffset);
                    }

                default:
                    {
                        // Reached only by a value that matches none of the cases above.
                        throw new ArgumentOutOfRangeException("sqlType");
                    }
            }


        }
    }
}
