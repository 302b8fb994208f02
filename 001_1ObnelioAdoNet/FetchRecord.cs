/*
 * Reads the first result set of a command into dictionaries keyed by column name and keeps only
 * the first row as Data, recording the total row count and the column types; DatasAs converts that
 * row to an entity type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Obnelio.Common.ToolKit;

namespace Obnelio.AdoNet.Core
{
    public class FetchRecord : DbFetchResult<IDictionary<string, object>>
    {
        public bool IsEmpty
        {
            // True when the query returned no rows, because GetDataAsync then hands back null as
            // Data.
            get { return Data == null || !Data.Any(); }
        }

        public int Count { get; private set; }

        protected IDictionary<string, Type> RawColumns { get; private set; }

        public FetchRecord()
        {
            FetchSchema = FetchSchema.Record;

            RawColumns = new Dictionary<string, Type>();
            Data = new Dictionary<string, object>();
        }

        public override async Task<IDictionary<string, object>> GetDataAsync(AdoDataSource datasource, DbCommand command)
        {
            using (var dataReader = await command.ExecuteReaderAsync())
            {
                var columnNames = dataReader.GetColumnNames();
                var countOfColumns = columnNames.Count();

                var columns = new Dictionary<string, Type>(countOfColumns);
                for (int c = 0; c < countOfColumns; c++)
                {
                    // Dictionary.Add throws ArgumentException when two columns share a name, as in
                    // SELECT 1 AS a, 2 AS a, so result columns must be uniquely named.
                    columns.Add(columnNames[c], dataReader.GetFieldType(c));
                }

                var dataRows = new List<Dictionary<string, object>>();
                while (dataReader.Read())
                {
                    object[] values = new object[countOfColumns];
                    dataReader.GetValues(values);

                    var dataRow = new Dictionary<string, object>(countOfColumns);
                    for (int v = 0; v < countOfColumns; v++)
                    {
                        dataRow.Add(columnNames[v], values[v]);
                    }
                    dataRows.Add(dataRow);
                }

                // Every row is read although only the first is returned: three rows give Count 3
                // and Data the first row, while no rows give Count 0 and Data null.
                Count = dataRows.Count;
                RawColumns = columns;
                return dataRows.FirstOrDefault();
            }
        }

        public TEntity DatasAs<TEntity>()
        {
            return JsonHelper.ConvertObject<TEntity>(Data, default(TEntity), true);
        }
    }
}
