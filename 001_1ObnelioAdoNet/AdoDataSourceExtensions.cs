using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Caching;
using Obnelio.Common.ToolKit;

namespace Obnelio.AdoNet.Core
{
    public static class AdoDataSourceExtensions
    {
        /// <summary>
        /// Получает резервную копию текущего источника данных на сервере: WEB-кеш доступен только в приложениях WEB (сервер IIS), в других случаях будет исключение.
        /// Редактирование настроек в процессе работы программы приводят к заполнению постоянной памяти на сервере.
        /// Т.е. приложение должно отдавать только НЕ изменяемую копию  источника данных (с настройками), когда нет необходимости вносить изменения НАПРИМЕР: использование в выпадающих списках или таблицах,
        /// которые не меняют внешний вид.
        /// </summary>
        /// <param name="nameOrConnectionString">Имя строки подключения или сама строки подключения к БД: имя строки подключения в файле конфигурации или строка Server=.\SQLEXPRESS;Database=dbName;User ID=;Password=;</param>
        /// <param name="webCache">Кеш обычно статический класс BaseUtils.WebCacheHelper, параметр будет проигнорирован и подставится текущий кеш, если кеш выный или не указан == null</param>
        /// <param name="cacheDurationSeconds">Время в кеше на сервере в секундах.</param>
        /// <param name="isUpdateCache">Обновить кеш с сервера.</param>
        /// <typeparam name="TDbProviderFactory">Фабрика ADO.Net для запросов к конкретной СУБД: SqlClientFactory, OracleClientFactory, OdbcFactory, OleDbFactory, NpgsqlFactory, MySqlClientFactory, ..., используется в WEB-кэше.</typeparam>
        /// <typeparam name="TDbParameter">SqlParameter, OracleParameter,..., параметры и их данные передаваемые при вызове команды к СУБД: имя параметра, тип параметра, направление, размер и значение, используется в WEB-кэше.</typeparam>
        /// <typeparam name="TDbmsDataSource">Класс-источник данных к базе данных используемой конкретной СУБД.</typeparam>
        public static TDbmsDataSource FromWebCache<TDbmsDataSource, TDbProviderFactory, TDbParameter>(
            string nameOrConnectionString, Cache webCache, int cacheDurationSeconds = 10 * 60,
            bool isUpdateCache = false)
            where TDbmsDataSource : DbmsDataSource<TDbProviderFactory, TDbParameter>
            where TDbProviderFactory : DbProviderFactory
            where TDbParameter : DbParameter
        {
            // HttpContext.Current is required even though the cache falls back to
            // HttpRuntime.Cache. Calls from threads without a request context therefore throw
            // here.
            if (HttpContext.Current == null)
            {
                throw new ArgumentNullException("HttpContext.Current", @"Нет контекста HttpContext.Current.");
            }
            webCache = webCache ?? HttpRuntime.Cache;
            // The key is the data source type name followed by the hash of nameOrConnectionString,
            // so type MyDs with hash -42 gives "MyDs-42". Each type and connection value gets its
            // own entry. The default lifetime is 10 * 60 = 600 seconds.
            return webCache.FromCache(
                () => Create<TDbmsDataSource, TDbProviderFactory, TDbParameter>(nameOrConnectionString),
                string.Format("{0}{1}", typeof(TDbmsDataSource).Name, nameOrConnectionString.GetHashCode()),
                isUpdateCache, cacheDurationSeconds);
        }

        /// <summary>
        /// Используется рефлексия для скрытия конструктора источника данных как внутри сборки.
        /// Конструктор с параметром nameOrConnectionString должен быть обязательно определен в классе наследнике.
        /// </summary>
        /// <typeparam name="TDbProviderFactory">Фабрика ADO.Net для запросов к конкретной СУБД: SqlClientFactory, OracleClientFactory, OdbcFactory, OleDbFactory, NpgsqlFactory, MySqlClientFactory, ...</typeparam>
        /// <typeparam name="TDbParameter">SqlParameter, OracleParameter,..., параметры и их данные передаваемые при вызове команды к СУБД: имя параметра, тип параметра, направление, размер и значение.</typeparam>
        /// <typeparam name="TDbmsDataSource">Класс-источник данных к базе данных используемой конкретной СУБД.</typeparam>
        public static TDbmsDataSource Create<TDbmsDataSource, TDbProviderFactory, TDbParameter>(string nameOrConnectionString)
            where TDbmsDataSource : DbmsDataSource<TDbProviderFactory, TDbParameter>
            where TDbProviderFactory : DbProviderFactory
            where TDbParameter : DbParameter
        {
            // A public constructor taking one string wins. Otherwise the first non-public instance
            // constructor whose single parameter is a string is used. The protected parameterless
            // constructor never qualifies.
            var constructor = typeof(TDbmsDataSource).GetConstructor(new[] {typeof(string)}); // скрыт или не определен конструктор не внутри сборки
            if (constructor == null)
            {
                var constructors =
                    typeof(TDbmsDataSource).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(c => c.GetParameters().Count() == 1).ToArray();
                for (int i = 0; i < constructors.Count(); i++)
                {
                    var candidate = constructors[i];
                    if (candidate.GetParameters().Where(p => p.ParameterType == typeof(string)).Count() == 1)
                    {
                        constructor = candidate;
                        break;
                    }
                }
            }
            if (constructor != null)
            {
                // Exceptions thrown inside the constructor arrive wrapped in
                // TargetInvocationException.
                return (TDbmsDataSource) constructor.Invoke(new object[] {nameOrConnectionString});
            }
            // Reached only when no constructor with a single string parameter exists at any access
            // level.
            throw new ArgumentException(
                string.Format(
                    @"Класс ""{0}"" должен иметь обязательный конструктор с единственным параметром типа System.String ""nameOrConnectionString"". Данный конструктор может иметь любой модификатор доступа.",
                    typeof(TDbmsDataSource).FullName), @"nameOrConnectionString");
        }

        /// <summary>
        /// "dbo.GetUsers" gives StoredProcedure and "select * from t" gives Text. This is the same
        /// whitespace rule ExecuteCommandAsync applies to non-Text commands.
        /// </summary>
        public static CommandType GetCommandType(string commandText)
        {
            if (commandText.IsHasWhiteSpace())
                // проверка текста команды: если есть пробелы, то текстовая команда, если нет пробелов, то имя хранимой процедуры
                return CommandType.Text;

            return CommandType.StoredProcedure;
        }
    }
}
