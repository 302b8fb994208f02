/*
 * Runs SQL commands and schema queries through whichever ADO.NET provider factory is resolved from
 * a provider invariant name, either read from a configuration connection string entry or passed in
 * directly. Every Sql* method ends up in ExecuteCommandAsync. That method opens a fresh
 * connection, prepares a command with its timeout, type and parameters, and may wrap it in a
 * transaction. It then hands the command to a delegate that does the actual execution or reading,
 * raising start, complete or exception events around that call. The fetch variants pass
 * FetchResultExtensions.Create as that delegate, so their result object is filled while the
 * connection is still open. Schema methods take a separate synchronous path through
 * GetDbConnectionResult that uses the stored connection string unmodified, whereas
 * DbCommandOptions supplies per-call credentials, timeout and transaction settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using Obnelio.Common.ToolKit;

namespace Obnelio.AdoNet.Core
{
    #region public class AdoDataSource
    /// <summary>
    /// Представляет объект для обработки SQL-команд для любого источника данных.
    /// </summary>
    public class AdoDataSource
    {
        #region Exec methods for any DataSource provider
        /// <summary>
        /// Выполняет SQL-команду командной строки, возвращая количество обработанных записей в базе данных.
        /// Для операций INSERT, DELETE и UPDATE это количество обработанных строк,
        /// для остальных операций результат равен -1.
        /// </summary>
        /// <param name="commandType">Определяет тип SQL-команды - <see cref="System.Data.CommandType"/></param>
        /// <param name="commandText">Текст запроса SQL-команды.</param>
        /// <param name="parameters">Параметры SQL-команды.</param>
        /// <param name="options">Опции выполнения SQL-команды.</param>
        /// <returns>Количество обработанных записей в базе данных.</returns>
        public virtual async Task<int> SqlNonQuery(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            // The delegate ignores the data source argument and only executes the command;
            // ExecuteCommandAsync owns the connection, transaction and events around it.
            var queryFun = new Func<AdoDataSource, DbCommand, Task<int>>((d, command) => command.ExecuteNonQueryAsync());
            return await ExecuteCommandAsync(commandType, commandText, parameters, queryFun, options);
        }
        /// <summary>
        /// Выполняет SQL-команду командной строки, возвращая единственное значение (первую строку и первый столбец результирующего набора данных.) заданного типа.
        /// </summary>
        /// <typeparam name="T">Тип возвращаемого значения.</typeparam>
        /// <param name="commandType">Определяет тип SQL-команды <see cref="System.Data.CommandType"/></param>
        /// <param name="commandText">Текст запроса SQL-команды.</param>
        /// <param name="parameters">Параметры SQL-команды.</param>
        /// <param name="options">Опции выполнения SQL-команды.</param>
        /// <returns>Единственное значение (первая строка и первый столбец результирующего набора данных.).</returns>
        public virtual async Task<T> SqlScalar<T>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            // Goes through the untyped overload, so the same connection and transaction handling
            // applies, then converts with JsonHelper.ConvertObject; ADO.NET yields null when no
            // row comes back and DBNull.Value when the first cell is NULL, and that value is what
            // gets converted.
            var result = await SqlScalar(commandType, commandText, parameters, options);
            return JsonHelper.ConvertObject<T>(result, default(T), true);
        }
        /// <summary>
        /// Выполняет SQL-команду командной строки, возвращая единственное значение (первую строку и первый столбец результирующего набора данных.) заданного типа.
        /// </summary>
        /// <param name="commandType">Определяет тип SQL-команды <see cref="System.Data.CommandType"/></param>
        /// <param name="commandText">Текст запроса SQL-команды.</param>
        /// <param name="parameters">Параметры SQL-команды.</param>
        /// <param name="options">Опции выполнения SQL-команды.</param>
        /// <returns>Единственное значение (первая строка и первый столбец результирующего набора данных.).</returns>
        public virtual async Task<Object> SqlScalar(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            // Shares ExecuteCommandAsync with SqlNonQuery; only the delegate that runs the command
            // differs.
            var queryFun = new Func<AdoDataSource, DbCommand, Task<object>>((d, command) => command.ExecuteScalarAsync());
            return await ExecuteCommandAsync(commandType, commandText, parameters, queryFun, options);
        }

        /// <summary>
        /// Returns a FetchNonQuery whose int Data comes from its own GetDataAsync, alongside the
        /// parameter snapshot, command text and timing that FetchResultExtensions.Create records.
        /// </summary>
        public virtual async Task<FetchNonQuery> SqlFetchNonQuery(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            return await SqlFetch<FetchNonQuery, int>(commandType, commandText, parameters, options);
        }

        public virtual async Task<FetchScalar> SqlFetchScalar(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            return await SqlFetch<FetchScalar, object>(commandType, commandText, parameters, options);
        }

        /// <summary>
        /// Data holds only the first row, while Count reports how many rows the query produced; see
        /// FetchRecord.GetDataAsync.
        /// </summary>
        public virtual async Task<FetchRecord> SqlFetchRecord(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            return await SqlFetch<FetchRecord, IDictionary<string, object>>(commandType, commandText, parameters, options);
        }

        /// <summary>
        /// Returns every row of the first result as dictionaries keyed by column name.
        /// </summary>
        public virtual async Task<FetchTable> SqlFetchTable(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            return await SqlFetch<FetchTable, IEnumerable<IDictionary<string, object>>>(commandType, commandText, parameters, options);
        }

        /// <summary>
        /// Generic core of the fetch methods: the result object is built inside
        /// ExecuteCommandAsync's delegate, so its data is read and its parameter values captured
        /// before the transaction commits and before the command's parameters are cleared.
        /// </summary>
        public virtual async Task<TFetchResult> SqlFetch<TFetchResult, TData>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null) where TFetchResult : DbFetchResult<TData>, new()
        {
            var createProxyFun = new Func<AdoDataSource, DbCommand, Task<TFetchResult>>((d, command) => FetchResultExtensions.Create<TFetchResult, TData>(d, command));
            return await ExecuteCommandAsync(commandType, commandText, parameters, createProxyFun, options);
        }

        public virtual async Task<TEntity> SqlFetchRecord<TEntity>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            // When the query returns no rows, record.Data is null, and that null is what DatasAs
            // converts.
            var record = await SqlFetchRecord(commandType, commandText, parameters, options);
            return record.DatasAs<TEntity>();
        }

        public virtual async Task<IEnumerable<TEntity>> SqlFetchTable<TEntity>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, DbCommandOptions options = null)
        {
            // Loads the rows through SqlFetchTable and converts them with FetchTable.DataAs, which
            // yields an empty list when Data is null.
            var recordList = await SqlFetchTable(commandType, commandText, parameters, options);
            return recordList.DataAs<TEntity>();
        }
        #endregion

        #region Engine private methods
        /// <summary>
        /// Single execution path for all Sql* methods. On success it opens a new connection,
        /// prepares the command, raises the start event, optionally begins a transaction, awaits
        /// dbCommandAction, commits, raises the complete event and clears the parameters. On any
        /// exception inside the try it raises the exception event, clears the parameters, rolls
        /// back and rethrows. Connection and command are disposed on both paths, so dbCommandAction
        /// must finish everything that needs them before its task completes.
        /// </summary>
        public virtual async Task<TResult> ExecuteCommandAsync<TResult>(CommandType commandType, string commandText, IEnumerable<DbParameter> parameters, Func<AdoDataSource, DbCommand, Task<TResult>> dbCommandAction, DbCommandOptions options)
        {
            // A non-Text command type is replaced by Text whenever commandText satisfies
            // IsHasWhiteSpace, so the caller's commandType is not always the one used.
            if (commandType != CommandType.Text && commandText.IsHasWhiteSpace()) { commandType = CommandType.Text; }
            // Null options become defaults (timeout 0, no transaction, no credentials), so the
            // rest of the method reads options without null checks.
            if (options == null) { options = new DbCommandOptions(); }

            // A new connection is created from the provider factory on every call and disposed
            // when the call ends, whatever the outcome.
            using (var connection = DbProvider.CreateConnection())
            {
                // Built per call because the options may carry a user name, password or timeout
                // that BuildConnectionString merges into the stored string.
                connection.ConnectionString = BuildConnectionString(connection, options);

                //Устанавливаем таймаут
                var commandTimeout = options.Timeout;
                // Zero or negative means use the connection's own timeout: Timeout 0 with a
                // ConnectionTimeout of 15 gives 15, while Timeout 2 stays 2 here and is raised to
                // 5 below. For SqlConnection a positive Timeout was also written into the
                // connection string as ConnectTimeout, so the same number limits both connecting
                // and executing.
                if (commandTimeout <= 0)
                {
                    commandTimeout = connection.ConnectionTimeout;
                }

                //Открываем соединение...
                if (connection.State != ConnectionState.Open)
                {
                    // Opening happens only after the connection string is assigned, since ADO.NET
                    // does not allow changing it on an open connection.
                    await connection.OpenAsync();
                }

                using (DbCommand command = connection.CreateCommand()) //По сути то же самое что и "command.Connection = connection;" - т.е. мы привязываем команду к соединению...
                {
                    command.CommandTimeout = commandTimeout < 5 ? 5 : commandTimeout; //Обязательно ставим таймаут не меньше 5 сек, иначе возможны ошибки соединения из-за тайм-аута
                    command.CommandType = commandType;
                    // Formatting through string.Format turns a null commandText into an empty
                    // string, so Trim never runs on null; leading and trailing whitespace is
                    // dropped.
                    command.CommandText = string.Format("{0}", commandText).Trim();
                    // The parameters sequence is enumerated once and its items are attached to
                    // this command; Parameters.Clear detaches them again on both exit paths.
                    if (parameters != null) { command.Parameters.AddRange(parameters.ToArray()); }

                    //Событие "StartDbCommand"
                    if (OnStartDbCommandEvent != null) { OnStartDbCommandEvent(this, new DbCommandEventArgs(command, false)); }

                    try
                    {
                        //Если нужно используем транзакцию...
                        if (options.IsUseTransaction)
                        {
                            // The transaction is assigned to the command because providers such as
                            // SqlClient refuse to run a command on a connection with a pending
                            // transaction unless the command is enlisted in it.
                            command.Transaction = connection.BeginTransaction(options.TransactionIsolationLevel);
                        }

                        //Выполняем команды.
                        var result = await dbCommandAction(this, command);

                        //Транзакция...
                        if (command.Transaction != null) { command.Transaction.Commit(); }

                        //Событие "CompleteDbCommand"
                        if (OnCompleteDbCommandEvent != null) { OnCompleteDbCommandEvent(this, new DbCommandEventArgs(command, true)); }

                        // Detaching the parameters lets the caller reuse the same DbParameter
                        // objects in a later command, since SqlClient rejects a parameter that
                        // still belongs to another collection; fetch results have already copied
                        // their values by now.
                        command.Parameters.Clear();

                        return result;
                    }
                    catch (Exception ex)
                    {
                        //Событие "ExceptionDbCommand"
                        if (OnExceptionDbCommandEvent != null) { OnExceptionDbCommandEvent(this, new DbCommandEventArgs(command, ex)); }

                        // Cleared after the exception event, so handlers can still inspect the
                        // parameters.
                        command.Parameters.Clear();

                        //Транзакция...
                        if (command.Transaction != null) { command.Transaction.Rollback(); }

                        // A bare throw keeps the original stack trace; command and connection are
                        // disposed as the using blocks unwind.
                        throw;
                    }
                }
            }
        }
        #endregion

        #region Obtain schema information
        /// <summary>
        /// Returns schema information for the data source of this DbConnection.
        /// </summary>
        public virtual IEnumerable<IDictionary<string, object>> GetSchema()
        {
            // Each schema method opens its own connection through GetDbConnectionResult;
            // DbConnection.GetSchema returns a DataTable, which ToCollection turns into the
            // returned sequence.
            return GetDbConnectionResult(p => p.GetSchema().ToCollection());
        }

        public virtual IEnumerable<IDictionary<string, object>> GetDataSourceInformation()
        {
            return GetDbConnectionResult(p => p.GetSchema(DbMetaDataCollectionNames.DataSourceInformation).ToCollection());
        }

        public virtual IEnumerable<IDictionary<string, object>> GetDataTypes()
        {
            return GetDbConnectionResult(p => p.GetSchema(DbMetaDataCollectionNames.DataTypes).ToCollection());
        }

        public virtual IEnumerable<IDictionary<string, object>> GetMetaDataCollections()
        {
            return GetDbConnectionResult(p => p.GetSchema(DbMetaDataCollectionNames.MetaDataCollections).ToCollection());
        }

        public virtual IEnumerable<IDictionary<string, object>> GetReservedWords()
        {
            return GetDbConnectionResult(p => p.GetSchema(DbMetaDataCollectionNames.ReservedWords).ToCollection());
        }

        public virtual IEnumerable<IDictionary<string, object>> GetRestrictions()
        {
            return GetDbConnectionResult(p => p.GetSchema(DbMetaDataCollectionNames.Restrictions).ToCollection());
        }

        /// <summary>
        /// Synchronous counterpart to ExecuteCommandAsync for connection-level work. It uses
        /// _connectionString unchanged, so no DbCommandOptions credentials or timeout apply, and it
        /// raises no events. If connectionAction throws, the explicit Close is skipped, but the
        /// using block still disposes the connection. The action's result must not depend on the
        /// connection staying open after it returns.
        /// </summary>
        public virtual TResult GetDbConnectionResult<TResult>(Func<DbConnection, TResult> connectionAction)
        {
            TResult result = default(TResult);
            //Открываем соединение с БД...
            using (DbConnection connection = DbProvider.CreateConnection())
            {
                //Строка подключения...
                connection.ConnectionString = _connectionString;

                //Открываем подключение...
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                //Возвращаем результат...
                result = connectionAction(connection);
                
                //Закрываем подключение...
                if (connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }
            }

            return result;
        }
        #endregion

        #region Events
        public delegate void OnDbCommandHandler(object sender, DbCommandEventArgs e);

        /// <summary>
        /// Raised synchronously from ExecuteCommandAsync once the command is prepared, before any
        /// transaction starts.
        /// </summary>
        public event OnDbCommandHandler OnStartDbCommandEvent;

        /// <summary>
        /// Raised only after the action succeeded and any transaction committed, while the
        /// command's parameters are still attached.
        /// </summary>
        public event OnDbCommandHandler OnCompleteDbCommandEvent;

        /// <summary>
        /// Raised with the caught exception before the parameters are cleared and the transaction
        /// rolled back; the exception is rethrown afterwards whatever the handlers do.
        /// </summary>
        public event OnDbCommandHandler OnExceptionDbCommandEvent;
        #endregion

        #region Public properties
        /// <summary>
        /// Comes from the runtime type, so every instance of the same class reports the same value;
        /// Id is the per-instance identifier.
        /// </summary>
        public Guid GUID { get { return GetType().GUID; } }

        /// <summary>
        /// Assigned a new Guid in the protected constructor, which both public constructors chain
        /// to.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Invariant name that resolves DbProvider through DbProviderFactories; when a
        /// configuration entry is used, this is that entry's providerName.
        /// </summary>
        public string DbProviderName { get; private set; }
        #endregion

        #region Private fields
        /// <summary>
        /// Фабрика провайдера данных, метод CreateCommand которой возвращает объекты <see cref="DbCommand"/>, метод CreateDataAdapter - <see cref="DbDataAdapter"/> и т.д...
        /// </summary>
        protected DbProviderFactory DbProvider { get; private set; }

        /// <summary>
        /// Raw stored connection string: ExecuteCommandAsync passes it through
        /// BuildConnectionString, while GetDbConnectionResult uses it as is.
        /// </summary>
        protected string _connectionString { get; private set; }
        #endregion

        #region Constructors - Инициализация экземпляра объекта...
        protected AdoDataSource()
        {
            Id = Guid.NewGuid();
        }

        public AdoDataSource(string nameOfConnectionString)
            : this()
        {
            // Empty names are rejected here as well as null ones.
            if (string.IsNullOrEmpty(nameOfConnectionString)) { throw new ArgumentNullException("nameOfConnectionString"); }

            _connectionString = ConfigurationHelper.GetConnectionStringFromConfig(nameOfConnectionString);

            // The connection string comes through ConfigurationHelper, but the provider name is
            // read straight from ConfigurationManager's entry of the same name, so both must be
            // present under that name.
            var connSetting = ConfigurationManager.ConnectionStrings[nameOfConnectionString];
            DbProviderName = connSetting.ProviderName;
            DbProvider = DbProviderFactories.GetFactory(DbProviderName);
        }

        public AdoDataSource(string nameOrConnectionString, string providerName)
            : this()
        {
            if (string.IsNullOrEmpty(nameOrConnectionString)) { throw new ArgumentNullException("nameOrConnectionString"); }
            // providerName is required even when nameOrConnectionString turns out to be a
            // configuration name and the provider name is replaced below.
            if (string.IsNullOrEmpty(providerName)) { throw new ArgumentNullException("providerName"); }

            _connectionString = nameOrConnectionString;
            // A string without '=' is taken as a configuration entry name: "MainDb" is looked up,
            // while "Data Source=x;Initial Catalog=y" is used literally with the given
            // providerName. In the lookup case the passed providerName is discarded in favour of
            // the entry's one.
            if (!nameOrConnectionString.Contains("="))
            {
                //Имя строки подключения...
                _connectionString = ConfigurationHelper.GetConnectionStringFromConfig(nameOrConnectionString);
                providerName = ConfigurationManager.ConnectionStrings[nameOrConnectionString].ProviderName;
            }

            DbProviderName = providerName;
            // GetFactory throws when no provider is registered under this name, so construction
            // fails rather than the first command.
            DbProvider = DbProviderFactories.GetFactory(DbProviderName);
        }
        #endregion

        #region Additional methods
        public DbProviderFactory GetDbProvider()
        {
            return DbProvider;
        }

        public bool IsDbmsDataSource()
        {
            // Tests the runtime type, not the declared one, against the open generic
            // DbmsDataSource<,> through IsAssignableToGenericType.
            return GetType().IsAssignableToGenericType(typeof(DbmsDataSource<,>));
        }

        public virtual IEnumerable<DbFactoryInfo> GetFactoryClasses()
        {
            return DbFactoryInfo.GetAllDbFactoryInfo();
        }

        /// <summary>
        /// Internal accessor for the raw connection string, before any options are merged in.
        /// </summary>
        internal string GetConnectionString()
        {
            return _connectionString;
        }

        public static string GetProviderNameFromAttribute<T>() where T : AdoDataSource
        {
            return GetProviderNameFromAttribute(typeof(T));
        }

        /// <summary>
        /// Reads DataSourceInfoAttribute from the given type and returns its DbProviderName
        /// trimmed, so " System.Data.SqlClient " becomes "System.Data.SqlClient"; a missing
        /// attribute or an empty name throws ArgumentNullException.
        /// </summary>
        public static string GetProviderNameFromAttribute(Type dataSourceType)
        {
            var dataSourceInfo = dataSourceType.GetAttribute<DataSourceInfoAttribute>();

            if (dataSourceInfo == null) { throw new ArgumentNullException(string.Format("Класс {0} должен быть помечен атрибутом [{1}]", dataSourceType.FullName, typeof(DataSourceInfoAttribute).FullName)); }

            var dbProviderName = dataSourceInfo.DbProviderName;
            if (string.IsNullOrEmpty(dbProviderName)) { throw new ArgumentNullException(string.Format("Класс {0} помечен атрибутом [{1}] c пустым свойством \"DbProviderName\".", dataSourceType.FullName, typeof(DataSourceInfoAttribute).FullName)); }

            return dbProviderName.Trim();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Overridable hook called by ExecuteCommandAsync for each command. Only SqlConnection gets
        /// the options applied: user id and password replace any in the stored string, and a
        /// positive Timeout becomes ConnectTimeout. OleDb and Odbc strings are parsed and
        /// re-emitted by their builders, which throw ArgumentException on malformed input. Any
        /// other provider gets _connectionString unchanged.
        /// </summary>
        protected virtual string BuildConnectionString(DbConnection dbConnection, DbCommandOptions options)
        {
            if (dbConnection is SqlConnection)
            {
                var connStrBuilder = new SqlConnectionStringBuilder(_connectionString);
                if (options != null)
                {
                    // The password is set only together with a non-empty user name; a password
                    // given with an empty user name is ignored.
                    if (options.IsHasDbUserName)
                    {
                        connStrBuilder.UserID = options.DbUserName;
                        connStrBuilder.Password = options.DbUserPassword();
                    }
                    // Timeout 0 keeps whatever Connect Timeout the stored string already has.
                    if (options.Timeout > 0)
                    {
                        connStrBuilder.ConnectTimeout = options.Timeout;
                    }
                }
                return connStrBuilder.ConnectionString;
            }
            else if (dbConnection is OleDbConnection)
            {
                var connStrBuilder = new OleDbConnectionStringBuilder(_connectionString);
                return connStrBuilder.ConnectionString;
            }
            else if (dbConnection is OdbcConnection)
            {
                var connStrBuilder = new OdbcConnectionStringBuilder(_connectionString);
                return connStrBuilder.ConnectionString;
            }

            return _connectionString;
        }
        #endregion
    }
    #endregion

    #region public class DbCommandOptions
    /// <summary>
    /// Per-call settings for ExecuteCommandAsync; credentials stay in a private NetworkCredential
    /// and are exposed only through DbUserName, IsHasDbUserName and DbUserPassword.
    /// </summary>
    public class DbCommandOptions
    {
        public String DbUserName
        {
            get
            {
                return _dbUser == null ? null : _dbUser.UserName;
            }
        }

        public Boolean IsHasDbUserName
        {
            get
            {
                // False for a missing credential or an empty user name; BuildConnectionString
                // applies credentials only when this is true.
                return _dbUser != null && !String.IsNullOrEmpty(_dbUser.UserName);
            }
        }
        private NetworkCredential _dbUser { get; set; }

        /// <summary>
        /// Seconds; zero or less falls back to the connection's timeout, and for the command any
        /// value below 5 is raised to 5.
        /// </summary>
        public Int32 Timeout { get; set; }

        /// <summary>
        /// When true, ExecuteCommandAsync wraps the single command in a transaction that it commits
        /// on success and rolls back on failure.
        /// </summary>
        public Boolean IsUseTransaction { get; set; }

        /// <summary>
        /// Read only when IsUseTransaction is true; Unspecified is passed straight to
        /// BeginTransaction.
        /// </summary>
        public IsolationLevel TransactionIsolationLevel { get; set; }

        public DbCommandOptions()
        {
            Timeout = 0;
            IsUseTransaction = false;
            TransactionIsolationLevel = IsolationLevel.Unspecified;
        }

        public DbCommandOptions(String username, String password) : this()
        {
            _dbUser = new NetworkCredential(username, password);
        }

        /// <summary>
        /// DbUserPassword returns NetworkCredential.Password, a plain string for this overload too,
        /// because the connection string builder needs text.
        /// </summary>
        public DbCommandOptions(String username, SecureString password) : this()
        {
            _dbUser = new NetworkCredential(username, password);
        }

        public String DbUserPassword()
        {
            return _dbUser == null ? null : _dbUser.Password;
        }
    }
    #endregion
}
