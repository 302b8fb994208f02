/*
 * Base for fetch results: a subclass supplies GetDataAsync to read from the executed command, and
 * FetchResultExtensions.Create fills in the data, a parameter snapshot, the single-line command
 * text, the success flag and the elapsed time, over which this class offers parameter lookups.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Obnelio.Common.ToolKit;

namespace Obnelio.AdoNet.Core
{
	public abstract class DbFetchResult<TData> : IDbFetchResult, IDbCommandData<TData>
	{
		public abstract Task<TData> GetDataAsync(AdoDataSource datasource, DbCommand command);

		public TData Data { get; set; }

		/// <summary>
		/// Lower-cased enum name, so FetchSchema.Table gives "table".
		/// </summary>
		public string Schema { get { return FetchSchema.ToString().ToLower(); } }

		public FetchSchema FetchSchema { get; set; }

		public IList<DbParameterInfo> Parameters { get; set; }

		public bool IsSuccess { get; set; }

		public double Elapsed { get; set; }

		protected string CommandText { get; set; }

		protected DbFetchResult()
		{
			Data = default(TData);
			Parameters = new List<DbParameterInfo>();
		}

		public void SetCommandText(string commandText)
		{
			CommandText = commandText;
		}

		public string GetCommandText()
		{
			return CommandText;
		}

		public IDictionary<string, object> GetAllParameters()
		{
			// Keys are case-sensitive, and a repeated parameter name throws ArgumentException,
			// whereas GetParameterValue simply takes the first match through IsEquals.
			return Parameters.ToDictionary(k => k.Name, v => v.Value);
		}

		public IDictionary<string, object> GetParameters(ParameterDirection direction)
		{
			return Parameters.Where(i => i.Direction == direction)
				.ToDictionary(k => k.Name, v => v.Value);
		}

		public TValue GetParameterValue<TValue>(string parameterName)
		{
			return JsonHelper.ConvertObject<TValue>(GetParameterValue(parameterName), default(TValue), false);
		}

		public object GetParameterValue(string parameterName)
		{
			var parameter = Parameters.Where(i => i.Name.IsEquals(parameterName, true)).FirstOrDefault();
			return parameter == null ? null : parameter.Value;
		}
	}
}
