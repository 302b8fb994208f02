using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Obnelio.Common.ToolKit;

namespace Obnelio.AdoNet.Core
{
    /// <inheritdoc />
    /// <summary>
    /// Обязательный атрибут наследника класса AdoDataSource
    /// сообщает о том какая СУБД
    /// используется в текущем источнике данных - обращение через общий интерфейс AdoDataSource
    /// используется только для структуры данных: разные команды в разных СУБД имеют разные типы параметров, типы данных,
    /// префиксы для некоторых типов команд...
    /// <para>
    ///     Совместимые названия типов:
    /// </para>
    /// <para>Microsoft.SqlServer</para>
    /// <para>Oracle12C</para>
    /// <para>IbmDB2</para>
    /// <para>MariaDB</para>
    /// <para>MySQL5</para>
    /// <para>PostgreSQL8</para>
    /// <para>SQLite3</para>
    /// <para>Sybase</para>
    /// <para>Firebird3</para>
    /// <para>Teradata</para>
    /// <para>MSAccess</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class DataSourceInfoAttribute : Attribute
    {
        /// <summary>
        /// Название СУБД в текущемм источнике данных:
        /// </summary>
        public string DbProviderName { get; set; }

        /// <summary>
        /// Для наследников.
        /// </summary>
        protected DataSourceInfoAttribute()
        {
        }

        /// <summary>
        /// Конструктор атрибута обязательного для наследников класса DbmsDataSource.
        /// </summary>
        /// <param name="dbProviderName">
        /// сообщает о том какая СУБД используется в текущем источнике данных
        /// используется только для структуры данных: разные команды в разных СУБД имеют разные типы параметров, типы данных,
        /// префиксы для некоторых типов команд...
        /// </param>
        public DataSourceInfoAttribute(string dbProviderName)
        {
            this.DbProviderName = dbProviderName;
        }
    }

    /// <summary>
    /// Класс данных, для передачи данных в формате json через AJAX и удобного сериализатора (в плане производительности) в формат json
    /// <para>
    ///     https://www.newtonsoft.com/json, NuGet.org, Install-Package Newtonsoft.Json, catalog
    ///     http://www.newtonsoft.com/json/help/html/Performance.htm#JsonNet_vs_DataContract
    /// </para>
    /// <para>RawColumns - данные о столбцах источника данных</para>
    /// <para>Rows - строки из запросов в виде коллекции коллекции ключей со значениями словаря</para>
    /// </summary>
    public class SingleTable
    {
        /// <summary>
        /// Свойство для передачи больших объемов данных в json-формате.
        /// <para>
        ///     Используется <see cref="IList{T}" />
        ///     вместо
        ///     <see cref="IDictionary{TKey,TValue}" />
        ///     в связи со скоростью добавления элементов при чтении полей.
        /// </para>
        /// <para>
        ///     В 97% случаев IList Add примерно в два раза быстрее чем IDictionary Add
        ///     TKey - имя столбца, TValue - значения поля.
        /// </para>
        /// </summary>
        public IEnumerable<IDictionary<string, object>> Rows { get; set; }

        /// <summary>
        /// Свойство количество строк.
        /// <para>Используется в контроллерах MVC для отображения информации о количестве строк, т.к. все они передаются в IList.</para>
        /// </summary>
        public int RowCount => this.Rows?.Count() ?? 0;

        /// <summary>
        /// Флаг результатов без строк.
        /// </summary>
        public bool IsEmpty => this.RowCount <= 0;

        /// <summary>
        /// КЛЮЧ - КОЛОНКА, ЗНАЧЕНИЕ - ТИП КОЛОНКИ
        /// <para>
        ///     В html-верстку попадают их строки RawColumns и Rows для построения динамических таблиц, поэтому
        ///     используются описанные свойства вместо свойств класса XsltDataSource, в других версиях MVC
        ///     используются только  AlwaysSerialize-свойства.
        /// </para>
        /// </summary>
        public IDictionary<string, Type> RawColumns { get; set; }

        /// <inheritdoc />
        public SingleTable()
        {
            this.RawColumns = new Dictionary<string, Type>();
            // Starts empty, so RowCount is 0 and IsEmpty is true until a Fill method runs.
            this.Rows = new IDictionary<string, object>[0];
        }

        /// <summary>
        /// Заполнение данными для последующей отправки в AJAX-ответах.
        /// </summary>
        /// <param name="datasource">Текущий источник данных.</param>
        /// <param name="command">DB-команда, обычно должна быть заранее выполнена для того, чтобы получить результаты полей из команды.</param>
        public virtual async Task FillAsync(AdoDataSource datasource, System.Data.Common.DbCommand command)
        {
            // The reader is disposed here, but the command stays owned by the caller.
            using (var dataReader = await command.ExecuteReaderAsync())
            {
                // Deduplicated names keep Dictionary.Add from throwing when a JOIN returns two
                // "id" columns.
                string[] arrayColumns = dataReader.GetColumnNames();

                int columnCount = arrayColumns.Count(); // кол-во колонок в запросе
                Dictionary<string, Type> cols = new Dictionary<string, Type>(columnCount);
                for (int i = 0; i < columnCount; i++)
                {
                    cols.Add(arrayColumns[i], dataReader.GetFieldType(i));
                }
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                while (dataReader.Read())
                {
                    // Создаем новую строку данных сложного запроса на основе только что прочитанной строки (возможно, не лучший вариант).
                    object[] values = new object[columnCount];
                    dataReader.GetValues(values);
                    Dictionary<string, object> row = new Dictionary<string, object>(columnCount);
                    for (int i = 0; i < columnCount; i++)
                    {
                        row.Add(arrayColumns[i], values[i]);
                    }
                    rows.Add(row);
                }
                // RawColumns and Rows are replaced only after the whole result set has been read,
                // so a failure while reading leaves the previous values. Only the first result set
                // is read.
                this.RawColumns = cols;
                this.Rows = rows;
            }
        }

        /// <summary>
        /// Чтения таблицы. 
        /// <para>Если требуется передача данных, то библиотека Json.NET работает намного быстрее, чем стандартный интерфейс ISerializable.</para>
        /// <para>http://www.newtonsoft.com</para>
        /// </summary>
        /// <param name="source">Источник данных</param>
        public virtual void FillFromData(System.Data.DataTable source)
        {
            int columnCount = source.Columns.Count;
            Dictionary<string, Type> cols = new Dictionary<string, Type>(columnCount);
            for (int j = 0; j < columnCount; j++)
            {
                // DataTable already keeps column names unique, so Add cannot meet a duplicate
                // here.
                cols.Add(source.Columns[j].ColumnName, source.Columns[j].DataType);
            }
            this.RawColumns = cols;
            // Cell values are taken as stored, so SQL NULL stays DBNull.Value.
            this.Rows = source.ToCollection();
        }
    }

    /// <summary>
    /// Класс данных об SQL-параметрах в SQL-командах.
    /// </summary>
    public class DbParameterInfo
    {
        /// <summary>
        /// Имя параметра без префиксов типа @имя или :имя.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Значение параметра.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// Направление параметра.
        /// </summary>
        public ParameterDirection Direction { get; private set; }

        /// <summary>
        /// Тип d параметра.
        /// </summary>
        public DbType DbType { get; private set; }

        private DbParameterInfo()
        {
        }

        /// <inheritdoc />
        public DbParameterInfo(System.Data.Common.DbParameter dbParameter)
        {
            // A null parameter yields an object with every property at its default instead of
            // throwing.
            if (dbParameter == null) return;
            // TrimStart drops every leading '@' and ':'. So "@id", ":id" and "@@id" all become
            // "id".
            this.Name = dbParameter.ParameterName.TrimStart('@', ':');
            this.Value = dbParameter.Value;
            this.Direction = dbParameter.Direction;
            this.DbType = dbParameter.DbType;
        }

        /// <summary>
        /// Получает параметры указанных SQL-команд для сохранения в источники данных.
        /// </summary>
        /// <param name="dbParameters">Параметры команд ADO.Net: DbCommand.Parameters.</param>
        public static List<DbParameterInfo> GetCollection(System.Data.Common.DbParameterCollection dbParameters)
        {
            List<DbParameterInfo> result = new List<DbParameterInfo>();
            // A null collection gives an empty list. Otherwise entries follow the collection's
            // order.
            if (dbParameters != null)
            {
                for (int i = 0; i < dbParameters.Count; i++)
                {
                    result.Add(new DbParameterInfo(dbParameters[i]));
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Класс вспомогательных функций работы с результатами запросов на выборку данных.
    /// </summary>
    public static class DataTableHelper
    {
        /// <summary>
        /// Метод получения строк из DataTable
        /// </summary>
        /// <param name="dataTable">Источник результатов запросов.</param>
        /// <returns>Коллекция KEY = ИМЯ КОЛОНКИ, VALUE = ЗНАЧЕНИЕ В КОЛОНКЕ.</returns>
        public static IList<IDictionary<string, object>> ToCollection(this System.Data.DataTable dataTable)
        {
            if (dataTable == null || dataTable.Rows == null) return new List<IDictionary<string, object>>();
            int rowsCount = dataTable.Rows.Count;
            int columnCount = dataTable.Columns.Count;
            var items = new List<IDictionary<string, object>>(rowsCount);
            for (int i = 0; i < rowsCount; i++)
            {
                IDictionary<string, object> map = new Dictionary<string, object>(columnCount);
                foreach (DataColumn c in dataTable.Columns)
                {
                    // The DataRow indexer returns DBNull.Value for SQL NULL, and values are not
                    // converted.
                    map.Add(c.ColumnName, dataTable.Rows[i][c]);
                }
                items.Add(map);
            }
            return items;
        }

        /// <summary>
        /// Чтение строк и полей из результата запроса на выборку данных.
        /// </summary>
        /// <returns>Возвращает коллекцию строк, представленных в виде KEY = ИМЯ КОЛОНКИ, VALUE = ЗНАЧЕНИЕ В КОЛОНКЕ.</returns>
        public static IList<IDictionary<string, object>> ToCollection(this IDataReader reader)
        {
            // A reader with no columns yields an empty list without calling Read. Only the current
            // result set is read, NextResult is never called, and the reader is not closed here.
            if (reader == null || reader.FieldCount == 0) return new List<IDictionary<string, object>>();
            string[] columns = reader.GetColumnNames();

            int columnCount = columns.Count();
            var lines = new List<IDictionary<string, object>>();
            // Получаем данные построчно
            while (reader.Read())
            {
                // Создаем новую строку данных сложного запроса на основе только что прочитанной строки (возможно, не лучший вариант).
                object[] values = new object[columnCount];
                reader.GetValues(values);
                Dictionary<string, object> row = new Dictionary<string, object>(columnCount);
                for (int i = 0; i < columnCount; i++)
                {
                    row.Add(columns[i], values[i]);
                }
                lines.Add(row);
            }
            return lines;
        }

        /// <summary>
        /// Имена колонок результата запроса. Повторное имя (например, id в JOIN двух таблиц) получает номер, как в DataTable: id, id1, id2.
        /// </summary>
        internal static string[] GetColumnNames(this IDataRecord reader)
        {
            var names = new List<string>(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                // Each repeated name gets the lowest free numeric suffix. For example, id, name,
                // id, id become id, name, id1, id2. A later real column id1 after id, id becomes
                // id11. Empty names become "", "1", "2".
                for (int n = 1; names.Contains(name); n++) name = reader.GetName(i) + n;
                names.Add(name);
            }
            return names.ToArray();
        }
    }

    /// <summary>
    /// Класс предоставляет SQL-данные для вызова SQL-команд без возвращения результата запроса.
    /// </summary>
    public class FetchNonQuery : DbFetchResult<int>
    {
        /// <summary>
        /// Создает новый объект и задает тип вызываемой SQL-команды.
        /// </summary>
        public FetchNonQuery()
        {
            // Each result type sets its own FetchSchema, so callers never choose it.
            this.FetchSchema = FetchSchema.NonQuery;
        }

        /// <inheritdoc />
        public override async Task<int> GetDataAsync(AdoDataSource datasource, System.Data.Common.DbCommand command)
        {
            // выполнение запроса без возвращения результатов
            return await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Класс предоставляет SQL-данные для вызова SQL-команд с возвращением скаляра - одно первое значение первой строки.
    /// </summary>
    public class FetchScalar : DbFetchResult<object>
    {
        /// <inheritdoc />
        public bool IsEmpty
        {
            // Data is formatted to text. null and DBNull.Value both format to "", so IsEmpty is
            // true, while 0 or false give "0" or "False" and count as not empty.
            get { return string.IsNullOrEmpty(string.Format("{0}", this.Data)); }
        }

        /// <inheritdoc />
        public FetchScalar()
        {
            this.FetchSchema = FetchSchema.Scalar;
        }

        /// <inheritdoc />
        public override async Task<object> GetDataAsync(AdoDataSource datasource, System.Data.Common.DbCommand command)
        {
            // выполнение скалярной команды без возвращения результатов
            return await command.ExecuteScalarAsync();
        }

        /// <inheritdoc />
        public TValue DataAs<TValue>()
        {
            // Converts the same way as AdoDataSource.SqlScalar<T>.
            return JsonHelper.ConvertObject<TValue>(this.Data, default(TValue), true);
        }
    }

    /// <summary>
    /// Возвращает схему результата запроса в формате XML.
    /// </summary>
    public class FetchXmlSchema : DbFetchResult<System.Xml.XmlElement>
    {
        /// <inheritdoc />
        public FetchXmlSchema()
        {
            this.FetchSchema = FetchSchema.XmlSchema;
        }

        /// <inheritdoc />
        public override async Task<System.Xml.XmlElement> GetDataAsync(AdoDataSource datasource,
            System.Data.Common.DbCommand command)
        {
            var xmlDoc = new System.Xml.XmlDocument();
            // выполнение в отдельном потоке
            await Task.Factory.StartNew(() =>
            {
                using (System.Data.DataSet data = new System.Data.DataSet())
                {
                    using (System.Data.Common.DbDataAdapter dataAdapter = datasource.GetDbProvider().CreateDataAdapter())
                    {
                        // Fill opens the command's connection only if it is closed and closes it
                        // again afterwards. A connection that is already open, as it is inside
                        // ExecuteCommandAsync, stays open.
                        dataAdapter.SelectCommand = command;
                        // заполняем DataSet источником данных из базы данных с помощью DataAdapter 
                        dataAdapter.Fill(data);
                    }
                    // получаем XML Schema
                    xmlDoc.LoadXml(data.GetXmlSchema());
                }
            });
            // The root is the xs:schema element produced by GetXmlSchema.
            return xmlDoc.DocumentElement;
        }
    }

    /// <summary>
    /// Возвращает результат запроса с данными в формате XML.
    /// </summary>
    public class FetchXmlData : DbFetchResult<System.Xml.XmlElement>
    {
        /// <inheritdoc />
        public FetchXmlData()
        {
            this.FetchSchema = FetchSchema.XmlData;
        }

        /// <inheritdoc />
        public override async Task<System.Xml.XmlElement> GetDataAsync(AdoDataSource datasource,
            System.Data.Common.DbCommand command)
        {
            var xmlDoc = new System.Xml.XmlDocument();
            await Task.Factory.StartNew(() =>
            {
                using (System.Data.DataSet data = new System.Data.DataSet())
                {
                    using (System.Data.Common.DbDataAdapter dataAdapter = datasource.GetDbProvider().CreateDataAdapter())
                    {
                        // Fill names the filled tables Table, Table1 and so on, and these names
                        // become element names in the XML.
                        dataAdapter.SelectCommand = command;
                        // заполняем DataSet источником данных из базы данных с помощью DataAdapter 
                        dataAdapter.Fill(data);
                    }
                    xmlDoc.LoadXml(data.GetXml());
                }
            });
            // The root is the DataSet element, which is "NewDataSet" unless the DataSet is
            // renamed.
            return xmlDoc.DocumentElement;
        }
    }

    /// <summary>
    /// Получает данные от команды к СУБД.
    /// </summary>
    /// <typeparam name="TData">Тип получаемых данных.</typeparam>
    public interface IDbCommandData<TData>
    {
        /// <summary>
        /// Получение данных любого типа.
        /// </summary>
        TData Data { get; set; }

        /// <summary>
        /// Получает результат из команды ADO.Net.
        /// </summary>
        /// <param name="datasource">Текущий источник данных.</param>
        /// <param name="command">
        /// Инициализированная команда ADO.Net с типом запроса,
        /// параметрами и текстом запроса.
        /// </param>
        Task<TData> GetDataAsync(AdoDataSource datasource, System.Data.Common.DbCommand command);
    }

    /// <summary>
    /// Интерфейс для команд к СУБД через AdoDataSource.
    /// </summary>
    public interface IDbFetchResult
    {
        /// <summary>
        /// Схема данных команды, т.е. способ возвращения результата.
        /// </summary>
        string Schema { get; }

        /// <summary>
        /// Тип возвращаемых данных.
        /// </summary>
        FetchSchema FetchSchema { get; set; }

        /// <summary>
        /// Параметры запроса.
        /// </summary>
        IList<DbParameterInfo> Parameters { get; set; }

        /// <summary>
        /// Признак успешного или неуспешного выполнения запроса.
        /// </summary>
        bool IsSuccess { get; set; }

        /// <summary>
        /// Время выполнения запроса.
        /// </summary>
        double Elapsed { get; set; }

        /// <summary>
        /// Загрузка текста запроса.
        /// </summary>
        /// <param name="commandText">Текст запроса.</param>
        void SetCommandText(string commandText);

        /// <summary>
        /// Получение текста запроса.
        /// </summary>
        /// <returns>Возвращает текст запроса.</returns>
        string GetCommandText();

        /// <summary>
        /// Возвращает все параметры.
        /// </summary>
        IDictionary<string, object> GetAllParameters();

        /// <summary>
        /// Получает параметры запроса указанного в качестве направления.
        /// </summary>
        /// <param name="direction">Направление параметра запроса: вход, выход</param>
        IDictionary<string, object> GetParameters(ParameterDirection direction);

        /// <summary>
        /// Получение значения параметра с приведением типа c#.
        /// </summary>
        /// <typeparam name="TValue">Тип c#.</typeparam>
        /// <param name="parameterName">Имя параметра.</param>
        TValue GetParameterValue<TValue>(string parameterName);

        /// <summary>
        /// Возвращает значение параметра.
        /// </summary>
        /// <param name="parameterName">Получает значение параметра.</param>
        object GetParameterValue(string parameterName);
    }

    /// <summary>
    /// Интерфейс получения данных о неком DB-объекте: таблицы, представления, процедуры и другие.
    /// </summary>
    public interface IDbObject
    {
        /// <summary>
        /// Уникальное значение для сопоставлния объектов.
        /// </summary>
        string SpecificName { get; }

        /// <summary>
        /// Имя базы данных.
        /// </summary>
        string Database_Name { get; set; }

        /// <summary>
        /// Имя схемы.
        /// </summary>
        string Schema_Name { get; set; }

        /// <summary>
        /// Имя объекта.
        /// </summary>
        string Object_Name { get; set; }
    }
}
