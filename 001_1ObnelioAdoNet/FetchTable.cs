/*
 * Holds all rows of a command's result as name-to-value dictionaries filled through SingleTable,
 * with helpers that count the rows and convert them to entity types.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Obnelio.Common.ToolKit;

namespace Obnelio.AdoNet.Core
{
    public class FetchTable : DbFetchResult<IEnumerable<IDictionary<string, object>>>
    {
        public int Count
        {
            // Enumerates Data on every call, and IsEmpty goes through it too.
            get { return Data == null ? 0 : Data.Count(); }
        }

        public bool IsEmpty
        {
            get { return Count <= 0; }
        }

        protected IDictionary<string, Type> RawColumns { get; private set; }

        public FetchTable()
        {
            FetchSchema = FetchSchema.Table;

            RawColumns = new Dictionary<string, Type>();
            // Starts as an empty array, so Count is 0 and IsEmpty is true before any fill.
            Data = new IDictionary<string, object>[] { };
        }

        public override async Task<IEnumerable<IDictionary<string, object>>> GetDataAsync(AdoDataSource datasource, DbCommand command)
        {
            var singleTable = new SingleTable();
            await singleTable.FillAsync(datasource, command);

            RawColumns = singleTable.RawColumns;

            return singleTable.Rows;
        }

        public IEnumerable<TEntity> DataAs<TEntity>()
        {
            // A null Data yields an empty list instead of calling ConvertArray.
            return Data == null ? new List<TEntity>() : JsonHelper.ConvertArray<TEntity>(Data, false);
        }

        public TEntity FirstAs<TEntity>()
        {
            // Gives default(TEntity) when there are no rows.
            return DataAs<TEntity>().FirstOrDefault();
        }
    }
}
