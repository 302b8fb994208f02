/*
 * Builds any fetch result for a command: it instantiates the type, stores the command text, lets
 * the instance read its data, then snapshots the parameters and times the step.
 */
using System;
using System.Diagnostics;
using System.Data.Common;
using System.Threading.Tasks;
using Obnelio.Common.ToolKit;

namespace Obnelio.AdoNet.Core
{
	public static class FetchResultExtensions
	{
		public static async Task<TFetchResult> Create<TFetchResult, TData>(AdoDataSource datasource, DbCommand command) where TFetchResult : DbFetchResult<TData>, new()
		{
			var result = new TFetchResult();

			try
			{
				var timer = new Stopwatch();
				timer.Start();

				result.SetCommandText(command.CommandText.ToSingleLine());

				result.Data = await result.GetDataAsync(datasource, command);
				// Captured after GetDataAsync returns; FetchRecord has disposed its reader by
				// then, which SqlClient requires before output parameter values are populated.
				result.Parameters = DbParameterInfo.GetCollection(command.Parameters);
				result.IsSuccess = true;

				if (timer.IsRunning)
				{
					timer.Stop();
				}
				// Milliseconds rounded to three decimals, so 12.34567 becomes 12.346.
				result.Elapsed = Math.Round(timer.Elapsed.TotalMilliseconds, 3);
			}
			catch
			{
				result.IsSuccess = false;
				throw;
			}

			return result;
		}
	}
}
