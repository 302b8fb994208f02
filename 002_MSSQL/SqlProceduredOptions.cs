/*
 * Adds to the command options a return-value parameter name, defaulting to "_return".
 */
using Obnelio.AdoNet.Core;

namespace Obnelio.AdoNet.MSSQL
{
    public class SqlProceduredOptions : DbCommandOptions
    {        
        public string ReturnParameterName { get; set; }     


        public SqlProceduredOptions()
        {
            this.ReturnParameterName = "_return";
        }
    }
}
