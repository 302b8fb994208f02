/*
 * Abstract base for a DBMS-specific data source built on AdoDataSource. Each public Sql* method
 * takes command text and an input object and calls CommandTypeAndParameters, which works out the
 * command type from the text and builds provider-typed parameters. The result goes through a
 * private bridge overload to the matching base-class method. For stored procedures, subclasses
 * build the parameters in CreateSqlRoutineParameters and may rewrite the command text. For other
 * commands, each key/value pair that DictionaryHelper.ToDictionary yields from the input becomes
 * an Input parameter via CreateDbParameter. The constructor gets the provider name from an
 * attribute on a supplied type and stores the base provider factory as TDbProviderFactory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Obnelio.Common.ToolKit;

namespace Obnelio.AdoNet.Core
{
    /// <summary>
    /// <para>DBMS Data Souruce 基底类。</para>
    /// </summary>
    public abstract class DbmsDataSource<TDbProviderFactory, TDbParameter>
        : AdoDataSource
        where TDbProviderFactory : System.Data.Common.DbProviderFactory
        where TDbParameter : System.Data.Common.DbParameter
    {
        /// <summary>
        /// Builds one provider parameter for a name/value pair. AppendParameters skips a null
        /// return, so an implementation can drop a value by returning null.
        /// </summary>
        public abstract TDbParameter CreateDbParameter(ParameterDirection direction, String name, Object value);

        /// <summary>
        /// specificName receives the caller's commandText by reference from
        /// CommandTypeAndParameters, so any value assigned here becomes the text sent to the base
        /// execution method.
        /// </summary>
        public abstract IEnumerable<TDbParameter> CreateSqlRoutineParameters(Object inputValues, DbCommandOptions options, ref String specificName);

        public abstract void RefreshMetadata();

        /// <summary>
        /// 获取 DBMS 的 UTC 时间。
        /// </summary>
        /// <returns></returns>
        public abstract Task<DateTime> GetUtcDateTime();

        /// <summary>
        /// 获取 DBMS 的本地时间。
        /// </summary>
        /// <returns></returns>
        public abstract Task<DateTime> GetLocalDateTime();

        public abstract String GetConnectionStringInfo();


        #region SqlNonQuery | SqlScalar | SqlFetchXXX
        /// <summary>
        /// commandText goes to CommandTypeAndParameters by ref. On the stored-procedure path the
        /// text may be replaced, and the updated text, not the caller's original, is what gets
        /// executed.
        /// </summary>
        public virtual async Task<Int32> SqlNonQuery(
            String commandText,
            object inputValues,
            DbCommandOptions options = null)
        {
            // Item1 holds the detected CommandType and Item2 the parameter list built for that
            // type.
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            // Because the first argument is a CommandType, this call binds to the private bridge
            // overload below rather than back to this method.
            return await SqlNonQuery(tuple.Item1, commandText, tuple.Item2, options);
        }

        /// <summary>
        /// Same flow as SqlNonQuery. The base call decides how the scalar becomes T.
        /// </summary>
        public virtual async Task<T> SqlScalar<T>(
            String commandText,
            object inputValues = null,
            DbCommandOptions options = null)
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            return await SqlScalar<T>(tuple.Item1, commandText, tuple.Item2, options);
        }

        public virtual async Task<Object> SqlScalar(
           String commandText,
           object inputValues,
           DbCommandOptions options = null)
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            return await SqlScalar(tuple.Item1, commandText, tuple.Item2, options);
        }

        public virtual async Task<FetchNonQuery> SqlFetchNonQuery(
            String commandText,
            object inputValues,
            DbCommandOptions options = null)
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            return await SqlFetchNonQuery(tuple.Item1, commandText, tuple.Item2, options);
        }

        public virtual async Task<FetchScalar> SqlFetchScalar(
            String commandText,
            object inputValues,
            DbCommandOptions options = null)
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            return await SqlFetchScalar(tuple.Item1, commandText, tuple.Item2, options);
        }

        public virtual async Task<FetchRecord> SqlFetchRecord(
            String commandText,
            object inputValues,
            DbCommandOptions options = null)
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            return await SqlFetchRecord(tuple.Item1, commandText, tuple.Item2, options);
        }

        public virtual async Task<FetchTable> SqlFetchTable(
            String commandText,
            object inputValues,
            DbCommandOptions options = null)
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);

            return await SqlFetchTable(tuple.Item1, commandText, tuple.Item2, options);
        }

        /// <summary>
        /// The TFetchResult constraint (DbFetchResult&lt;TData&gt; with a parameterless
        /// constructor) is repeated on the bridge overload, because the base method requires it.
        /// </summary>
        public virtual async Task<TFetchResult> SqlFetch<TFetchResult, TData>(
            String commandText,
            object inputValues,
            DbCommandOptions options = null)
            where TFetchResult : DbFetchResult<TData>, new()
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            return await SqlFetch<TFetchResult, TData>(tuple.Item1, commandText, tuple.Item2, options);
        }

        /// <summary>
        /// Same flow, with the single-record-to-entity mapping done by the base
        /// SqlFetchRecord&lt;TEntity&gt;.
        /// </summary>
        public virtual async Task<TEntity> SqlFetchRecord<TEntity>(
            String commandText,
            object inputValues,
            DbCommandOptions options = null)
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            return await SqlFetchRecord<TEntity>(tuple.Item1, commandText, tuple.Item2, options);
        }

        /// <summary>
        /// Same flow, with the table-to-entity sequence mapping done by the base
        /// SqlFetchTable&lt;TEntity&gt;.
        /// </summary>
        public virtual async Task<IEnumerable<TEntity>> SqlFetchTable<TEntity>(
            String commandText,
            object inputValues,
            DbCommandOptions options = null)
        {
            var tuple = CommandTypeAndParameters(ref commandText, inputValues, options);
            return await SqlFetchTable<TEntity>(tuple.Item1, commandText, tuple.Item2, options);
        }
        #endregion


        #region 辅助方法
        /// <summary>
        /// Starts from an empty list, so the result holds only the parameters made from
        /// sourceValues.
        /// </summary>
        protected virtual IEnumerable<TDbParameter> CreateDbParameters(ParameterDirection direction, Object sourceValues)
        {
            return AppendParameters(new List<TDbParameter>(), direction, sourceValues);
        }

        /// <summary>
        /// Returns a new list: the parameters already in source come first, then one per converted
        /// value. For example, a source with p0 and values {a, b} gives [p0, a, b], or [p0, b] if
        /// CreateDbParameter returns null for a.
        /// </summary>
        protected virtual IEnumerable<TDbParameter> AppendParameters(
            IEnumerable<TDbParameter> source,
            ParameterDirection direction,
            Object sourceValues)
        {
            List<TDbParameter> list = new List<TDbParameter>();
            // A null or empty source simply contributes nothing.
            if (source != null && source.Any())
            {
                list.AddRange(source);
            }

            // The false argument is passed as is to DictionaryHelper.ToDictionary. Each resulting
            // key is used as the parameter name.
            foreach (var kvp in DictionaryHelper.ToDictionary(sourceValues, false))
            {
                TDbParameter parameter = CreateDbParameter(direction, kvp.Key, kvp.Value);
                if (parameter != null)
                {
                    list.Add(parameter);
                }
            }

            return list;
        }

        /// <summary>
        /// Chooses how parameters are built from the command type that GetCommandType reports for
        /// the text. commandText is passed by ref so the stored-procedure path can return changed
        /// text.
        /// </summary>
        protected Tuple<CommandType, IEnumerable<TDbParameter>> CommandTypeAndParameters(
            ref String commandText,
            object inputValues,
            DbCommandOptions options = null)
        {
            CommandType commandType = AdoDataSourceExtensions.GetCommandType(commandText);

            if (commandType == CommandType.StoredProcedure)
            {
                // Only this path uses options when building parameters. It also hands the command
                // text over for possible rewriting.
                var parameters = CreateSqlRoutineParameters(inputValues, options, ref commandText);
                return new Tuple<CommandType, IEnumerable<TDbParameter>>(commandType, parameters);
            }
            else
            {
                // Every value on the non-procedure path becomes an Input parameter. options is not
                // consulted here.
                var parameters = CreateDbParameters(ParameterDirection.Input, inputValues);
                return new Tuple<CommandType, IEnumerable<TDbParameter>>(commandType, parameters);
            }
        }
        #endregion


        #region ctor
        /// <summary>
        /// Hides the base DbProvider with a provider-typed version. It is set once, in the
        /// constructor.
        /// </summary>
        protected TDbProviderFactory DbProvider { get; private set; }

        /// <summary>
        /// The provider name comes from an attribute on the given type and is passed to the base
        /// constructor together with nameOrConnectionString.
        /// </summary>
        protected DbmsDataSource(System.Type type, string nameOrConnectionString)
            : base(nameOrConnectionString, GetProviderNameFromAttribute(type))
        {
            // Explicit cast: if the base factory is not a TDbProviderFactory, construction throws
            // InvalidCastException.
            this.DbProvider = (TDbProviderFactory)base.DbProvider;
        }
        #endregion


        #region 桥接函数
        /// <summary>
        /// Bridge overload. Its IEnumerable&lt;DbParameter&gt; parameter accepts
        /// IEnumerable&lt;TDbParameter&gt; through covariance, and calling with the base qualifier
        /// reaches the AdoDataSource implementation directly.
        /// </summary>
        private Task<Int32> SqlNonQuery(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
        {
            return base.SqlNonQuery(commandType, commandText, parameters, options);
        }

        /// <summary>
        /// Generic scalar bridge. The type argument T is passed through unchanged to the base
        /// implementation.
        /// </summary>
        private Task<T> SqlScalar<T>(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
        {
            return base.SqlScalar<T>(commandType, commandText, parameters, options);
        }

        private Task<Object> SqlScalar(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
        {
            return base.SqlScalar(commandType, commandText, parameters, options);
        }

        /// <summary>
        /// Each bridge below follows the same pattern: same arguments, forwarded to the like-named
        /// base method.
        /// </summary>
        private Task<FetchNonQuery> SqlFetchNonQuery(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter> parameters,
            DbCommandOptions options)
        {
            return base.SqlFetchNonQuery(commandType, commandText, parameters, options);
        }

        private Task<FetchScalar> SqlFetchScalar(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
        {
            return base.SqlFetchScalar(commandType, commandText, parameters, options);
        }

        private Task<FetchRecord> SqlFetchRecord(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
        {
            return base.SqlFetchRecord(commandType, commandText, parameters, options);
        }

        private Task<FetchTable> SqlFetchTable(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
        {
            return base.SqlFetchTable(commandType, commandText, parameters, options);
        }


        /// <summary>
        /// Must keep the same constraints as the public SqlFetch and the base method, or the
        /// generic call will not compile.
        /// </summary>
        private Task<TFetchResult> SqlFetch<TFetchResult, TData>(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
            where TFetchResult : DbFetchResult<TData>, new()
        {
            return base.SqlFetch<TFetchResult, TData>(commandType, commandText, parameters, options);
        }

        private Task<TEntity> SqlFetchRecord<TEntity>(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
        {
            return base.SqlFetchRecord<TEntity>(commandType, commandText, parameters, options);
        }

        /// <summary>
        /// Last bridge. It returns the base task directly, without awaiting it here.
        /// </summary>
        private Task<IEnumerable<TEntity>> SqlFetchTable<TEntity>(
            System.Data.CommandType commandType,
            string commandText,
            IEnumerable<System.Data.Common.DbParameter>  parameters,
            DbCommandOptions options)
        {
            return base.SqlFetchTable<TEntity>(commandType, commandText, parameters, options);
        }
        #endregion
    }
}
