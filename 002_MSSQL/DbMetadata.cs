/*
 * Caches stored procedure and function metadata for one MsSqlDataSource, keyed by lowercase
 * "schema.name" without brackets. The internal constructor calls Refresh, which rechecks at most
 * once every 3 seconds and reloads only if a server object was modified after the last load. Each
 * reload runs one batched query for database info, objects and parameters, and keeps only the
 * routines that SqlRoutine.Create builds. The new dictionary is assigned in one step at the end,
 * so lookups use either the old set or the new one. FindDbObject and GetDbObjects read only from
 * this cache.
 */
using Obnelio.Common.ToolKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Obnelio.AdoNet.MSSQL
{
    /// <summary>
    /// Коллекция мета данных объектов на уровне базы данных
    /// </summary>
    public class DbMetadata   
    {
     
        /// <summary>
        /// Static, so refreshes of every DbMetadata instance in the process run one at a time.
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// Общая информация о базе данных(количество таблиц, функций, процедур и т.д)
        /// </summary>
        public DatabaseInfo DatabaseInfo { get; private set; }

        /// <summary>
        /// Список объектов (таблицы, процедуры, функции и т.д)
        /// </summary>
        private SortedDictionary<string, DbObject> _dbObjects { get; set; }

        /// <summary>
        /// Количество объектов БД
        /// </summary>
        public int Count
        {
            get
            {
                // Zero until the first load has assigned the dictionary.
                if (_dbObjects == null) return 0;
                return _dbObjects.Count;
            }
        }

        /// <summary>
        /// Время, когда был обновлен сбор мета данных объекта
        /// </summary>
        public DateTime UtcLastRefreshMetaInfo { get; private set; }

        /// <summary>
        /// Список объектов (таблицы, процедуры, функции и т.д)
        /// </summary>
        public IEnumerable<DbObject> DbObjects
        {
            get
            {
                if (this._dbObjects == null)
                {
                    // Before the first load, callers get an empty sequence instead of null.
                    return new List<DbObject>();
                }

                return this._dbObjects.Values.AsEnumerable();
            }
        }

        /// <summary>
        /// Время выполнения сбора мета данных
        /// </summary>
        public double ElapsedSeconds { get; private set; }

        /// <summary>
        /// Set only by the internal constructor; the protected one leaves it null and skips the
        /// load.
        /// </summary>
        protected MsSqlDataSource DataSource { get; private set; }

        protected DbMetadata()
        {

        }

        internal DbMetadata(MsSqlDataSource datasource)
        {
            DataSource = datasource;
            // Loads synchronously: UtcLastRefreshMetaInfo still holds DateTime.MinValue, so the
            // elapsed time is huge and every check passes.
            Refresh();
        }

        /// <summary>
        /// Обновить мета данные объекта (он перечитывает структуру БД), если пришло время. Иначе отдает кеш уже собранных данных.
        /// </summary>
        internal void Refresh()
        {

            var deltaUtcNow = DateTime.UtcNow - this.UtcLastRefreshMetaInfo;
            // Duration keeps the gap positive if the clock moved backwards.
            deltaUtcNow = deltaUtcNow.Duration();
            if (deltaUtcNow.TotalSeconds < 3) return;
            lock (_locker)
            {
                // Task.Run(...).Wait() blocks the caller until the check and any reload finish; a
                // failure in the query surfaces from Wait as an AggregateException.
                Task.Run(async () =>
                {

                    var query = @"DECLARE @last_modify datetime = (SELECT max(modify_date) FROM [sys].[objects]);
                        SELECT DATEDIFF(second, @last_modify, GETDATE()) as [Seconds];";
                  
                    // Seconds from the newest modify_date to now, both in server-local time.
                    int refreshSeconds = await DataSource.SqlScalar<int>(query);
                    var lockedDeltaUtcNow = DateTime.UtcNow - this.UtcLastRefreshMetaInfo;
                    lockedDeltaUtcNow = lockedDeltaUtcNow.Duration();
                    // Reloads only if the last load is older than the last change. Example: loaded
                    // 60 s ago and a procedure altered 20 s ago gives 60 > 20, so it reloads;
                    // altered 2 hours ago, it does not.
                    if (lockedDeltaUtcNow.TotalSeconds > refreshSeconds)
                    {
                        await this.RefreshMetaInfo();
                    }
                }).Wait();
            }
        }

        /// <summary>
        /// Время последней модификации структуры
        /// </summary>
        public async Task< DateTime> LastModifiedDbStructure()
        {
            var query = @"SELECT max(modify_date) FROM [sys].[objects];";
            return await DataSource.SqlScalar<DateTime>(query);
        }

        private async Task RefreshMetaInfo()
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            var deltaUtcNow = DateTime.UtcNow - this.UtcLastRefreshMetaInfo;
            deltaUtcNow = deltaUtcNow.Duration();

            // A second throttle: a load within the last 5 seconds is reused, even when Refresh
            // decided to reload.
            if (deltaUtcNow.TotalSeconds < 5) return;

            var dbObjects = new SortedDictionary<string, DbObject>();

            var queryBuilder = new StringBuilder();
            // The append order fixes the result-set indexes read below: 0 database info, 1
            // objects, 2 parameters.
            queryBuilder.Append(DatabaseInfo.SqlScript());
            queryBuilder.Append(DbObject.SqlScript());
            queryBuilder.Append(ParameterInfo.SqlScript());

            var fetchMultiSet = await DataSource.SqlFetchMultiSet(queryBuilder.ToString()); 

            // Null if the first result set has no row.
            this.DatabaseInfo = fetchMultiSet.TableAs<DatabaseInfo>(0).FirstOrDefault();
            var rawDbObjects = fetchMultiSet.TableAs<DbObject>(1);
            var rawParameters = fetchMultiSet.TableAs<ParameterInfo>(2);

            foreach (var rawDbObject in rawDbObjects)
            {
                // For example "[dbo].[GetUser]" becomes "dbo.getuser"; FindDbObject normalizes its
                // input the same way so lookups match.
                var key = StringHelper.ToSingleLine(rawDbObject.SpecificName).ToLower();
                key = key.Replace("[", string.Empty).Replace("]", string.Empty);

                // Tables, views and other types are dropped here, so the cache holds only
                // procedures and functions.
                switch (rawDbObject.DbObjectType)
                {
                    case DbObjectType.SqlProcedure:
                    case DbObjectType.SqlScalarFunction:
                    case DbObjectType.SqlTableFunction:
                        var sqlRoutine = SqlRoutine.Create(rawDbObject, rawParameters);
                        if (sqlRoutine != null)
                        {
                            // Add throws if two routines reduce to the same key, which aborts this
                            // load and leaves the previous dictionary and timestamp in place.
                            dbObjects.Add(key, sqlRoutine);
                        }
                        break;
                    default:
                        break;
                }
            }
            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }
            // Assigned only after the whole set is built, so no reader sees a partly filled
            // dictionary.
            this._dbObjects = dbObjects;
            this.ElapsedSeconds = Math.Round(stopwatch.Elapsed.TotalSeconds, 3);
            this.UtcLastRefreshMetaInfo = DateTime.UtcNow;
        }

        /// <summary>
        /// Список объектов (таблицы, процедуры, функции и т.д)
        /// </summary>
        public IEnumerable<DbObject> GetDbObjects(DbObjectType dbObjectType)
        {
            return DbObjects
                .Where(i => i.DbObjectType == dbObjectType)
                .OrderBy(i => i.SpecificName);
        }

        /// <summary>
        /// Список объектов (таблицы, процедуры, функции и т.д)
        /// </summary>
        public IEnumerable<T> GetDbObjects<T>()
            where T : DbObject
        {
            // IsAssignableFrom means GetDbObjects<DbObject>() returns every cached object and
            // GetDbObjects<SqlRoutine>() returns every routine.
            return DbObjects
                .Where(i => typeof(T).IsAssignableFrom(i.GetType()))
                .OrderBy(i => i.SpecificName)
                .Cast<T>();
        }

        /// <summary>
        /// Поиск объекта базы данных по его имени. 
        /// </summary>
        /// <param name="dbObjectName">Имя объекта. Если получен был только идентификатор без схемы, то объект будет найден, только если он единственный с таким идентификатором</param>
        public T FindDbObject<T>(string dbObjectName, bool isThrowNotFound)
            where T : DbObject
        {
            var dbObject = this.FindDbObject(dbObjectName, isThrowNotFound);
            // An object found under another type counts as missing: null when isThrowNotFound is
            // false, otherwise the message below names the type it actually has.
            if (dbObject != null && typeof(T).IsAssignableFrom(dbObject.GetType()))
            {
                return (T)dbObject;
            }
            else if (isThrowNotFound)
            {
                throw new ArgumentException(dbObject == null ? $@"Объект ""{dbObjectName}"" заданного типа ""{typeof(T).Name}"" не найден в базе данных ""{this.DatabaseInfo.Name}""" : $@"Объект ""{dbObjectName}"" типа ""{dbObject.GetType().Name}"" найден в базе данных ""{this.DatabaseInfo.Name}"", но он не соответствует заданному типу ""{typeof(T).Name}"" ");
            }
            return default(T);
        }

        /// <summary>
        /// Поиск объекта базы данных по его имени. 
        /// </summary>
        /// <param name="dbObjectName">Имя объекта. Если получен был только идентификатор без схемы, то объект будет найден, только если он единственный с таким идентификатором</param>
        public DbObject FindDbObject(string dbObjectName, bool isThrowNotFound)
        {
            // A null or empty name returns null even when isThrowNotFound is true.
            if (String.IsNullOrEmpty(dbObjectName)) return null;

            // Example: " [Dbo].[GetUser] " becomes parts "dbo" and "getuser". Empty segments are
            // dropped, so "dbo..getuser" gives the same parts. Only the first two parts are kept,
            // so "db.dbo.getuser" is read as schema "db", object "dbo".
            var nameParts = StringHelper
                    .SplitString(StringHelper.ToSingleLine(dbObjectName).Trim().ToLower()
                    .Replace("[", string.Empty).Replace("]", string.Empty), '.')
                    .Where(s => s.Trim().Length > 0)
                    .Take(2);

            string schemaname = string.Empty;
            string objectname = string.Empty;

            // Zero parts leave both names empty, and the lookup takes the unqualified branch.
            switch (nameParts.Count())
            {
                case 2:
                    schemaname = nameParts.FirstOrDefault().Trim();
                    objectname = nameParts.LastOrDefault().Trim();
                    break;
                case 1:
                    objectname = nameParts.FirstOrDefault().Trim();
                    break;
                default:
                    break;
            }

            if (!String.IsNullOrEmpty(schemaname))
            {
                var query = _dbObjects
                    .Where(i => i.Key.Equals(String.Format("{0}.{1}", schemaname, objectname)));
                if (query.Any())
                {
                    return query.FirstOrDefault().Value;
                }
            }
            else
            {
                // An unqualified name matches any schema by the ".name" suffix; it succeeds only
                // when exactly one key matches. For example, "getuser" with both dbo.getuser and
                // sales.getuser cached is treated as not found.
                var query = _dbObjects
                    .Where(i => i.Key.EndsWith(String.Format(".{0}", objectname)));
                if (query.Count() == 1)
                {
                    return query.FirstOrDefault().Value;
                }
            }

            if (isThrowNotFound)
            {
                throw new ArgumentException($@"Объект ""{dbObjectName}"" не найден в базе данных ""{this.DatabaseInfo.Name}""");
            }
            return null;
        }
    }
}
