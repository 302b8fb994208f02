/*
 * Describes a stored procedure or function together with its parameters and the command text used
 * to call it. Create builds a SqlRoutine from a DbObject, then SetParameters takes this object's
 * rows from the shared parameter list and merges in defaults parsed from the definition.
 * SetCommandText then builds the call text, so it must run after Parameters is set.
 * BuildParameters later turns caller values, keyed by parameter name without "@", into
 * SqlParameter objects and adds a return-value parameter for procedures.
 */
using Obnelio.Common.ToolKit;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Obnelio.AdoNet.MSSQL
{
    /// <summary>
    /// Информация об объекте SQL хранимой процедуре или функции, функции
    /// </summary>
    public class SqlRoutine : DbObject
    {
        /// <summary>
        /// Выполняемая комманда (включает в себя только имеющиеся параметры переменные
        /// </summary>
        public string SqlCommand { get; protected set; }

        /// <summary>
        /// параметры
        /// </summary>
        public IEnumerable<ParameterInfo> Parameters { get; protected set; }

        public static SqlRoutine Create(DbObject source, IEnumerable<ParameterInfo> rawParameters)
        {
            if (source == null) return null;
            // The base object's values are carried over by ConvertObject; SqlCommand and
            // Parameters are filled by the next two calls.
            var sqlRoutineInfo = JsonHelper.ConvertObject<SqlRoutine>(source, null, true);
            sqlRoutineInfo.SetParameters(rawParameters);
            sqlRoutineInfo.SetCommandText();
            return sqlRoutineInfo;
        }

        internal IEnumerable<SqlParameter> BuildParameters(IDictionary<string, object> inputValues, string returnValueName = "_return")
        {
            var sqlParameters = new List<SqlParameter>();

            foreach (var dbParameter in this.Parameters)
            {
                // Parameter "@UserId" reads inputValues["UserId"], with the parameter's
                // DefaultValue as the fallback argument.
                var inputValue = inputValues.GetValue(dbParameter.Name.TrimStart('@'),dbParameter.DefaultValue);

                // Rows with no name get no SqlParameter, such as the parameter_id 0 row that
                // sys.all_parameters lists for a scalar function's result.
                if (!String.IsNullOrEmpty(dbParameter.Name))
                {
                    sqlParameters.Add(dbParameter.CreateSqlParameter(inputValue));
                }
            }

            //не забываем добавить в SQLParameter информацию по _Return только для SP
            if (this.DbObjectType == DbObjectType.SqlProcedure)
            {
                
                if (String.IsNullOrEmpty(returnValueName))
                {
                    returnValueName = "_return";
                }
                else
                {
                    returnValueName = returnValueName.Trim();
                }

                //нам нужно виртуальное имя возвращаемого значения, а также во избежании нечаянного совпадения берем какое-то "кривое имя"
                //если такое "кривое имя" имеется, то мы через временный кортеж находим возможное имя
                var baseReturnValueName = returnValueName;
                // Picks a name that no real parameter uses, compared without "@" and ignoring
                // case. Example: if "@_return" exists, the name becomes "_return0"; if that also
                // exists, "_return1". The value set by the last pass is not checked again.
                for (int i = 0; i < 255; i++)
                {
                    if (!sqlParameters.Where(x => StringHelper.IsEquals(returnValueName.TrimStart('@'), x.ParameterName.TrimStart('@'), true)).Any())
                        break;

                    returnValueName = $"{baseReturnValueName}{i}";
                }

                var sqlReturnParameter = new SqlParameter();
                sqlReturnParameter.Direction = System.Data.ParameterDirection.ReturnValue;
                // Leading "@" characters are stripped and exactly one is added back.
                sqlReturnParameter.ParameterName = $"@{returnValueName.TrimStart('@')}";
                sqlReturnParameter.Value = 0;
                sqlParameters.Add(sqlReturnParameter);
            }

            return sqlParameters;
        }

        private void SetParameters(IEnumerable<ParameterInfo> rawParameters)
        {
            // Sorted by Parameter_Id so the order follows the declaration. These are the same
            // ParameterInfo instances as in rawParameters, so the loop below changes them in
            // place.
            this.Parameters = rawParameters != null ? rawParameters.Where(p => p.Object_Id == this.Object_Id).OrderBy(p=>p.Parameter_Id).ToArray() : new List<ParameterInfo>().ToArray() ;
            var parsedParameters = ScriptDomHelper.GetProcedureParameters(Definition);

            foreach (var p in this.Parameters)
            {
                // Matches the parsed script by variable name, ignoring case. A parameter not found
                // there keeps IsHasDefaultValue false and so counts as required.
                var parsedParameter = parsedParameters.Where(pd => pd.VariableName.Equals(p.Name, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (parsedParameter != null)
                {
                    p.IsHasDefaultValue = parsedParameter.IsHasDefaultValue;
                    p.DefaultValue = parsedParameter.DefaultValue;
                    p.Definition = parsedParameter.Definition;
                }
            }
        }

        /// <summary>
        /// Определяет команду для выполнения в БД. 
        /// </summary>
        private void SetCommandText()
        {
            if (this.DbObjectType == DbObjectType.SqlProcedure)
            {
                // A procedure is called by name alone, e.g. "[dbo].[GetUser]"; its values travel
                // only as SqlParameters.
                this.SqlCommand = this.SpecificName;
            }
            else
            {
                // Output and unnamed parameters are left out of the argument list.
                IEnumerable<string> parameters = this.Parameters == null
                ? new List<String>()
                : this.Parameters
                    .Where(i => !String.IsNullOrEmpty(i.Name))
                    .Where(i => !i.Is_Output)
                    .Select(i => i.Name);

                switch (this.DbObjectType)
                {
                    case DbObjectType.SqlScalarFunction:
                        var sb = new StringBuilder();
                        // For [dbo].[Calc] with @a and @b this yields "SELECT [dbo].[Calc] (@a,
                        // @b);". The names act as placeholders for the SqlParameters of the same
                        // names.
                        sb.AppendFormat("SELECT {0} (", this.SpecificName);

                        for (int i = 0; i < parameters.Count(); i++)
                        {
                            var p = parameters.ElementAt(i);
                            if (i == 0)
                            {
                                sb.AppendFormat("{0}", p);
                            }
                            else
                            {
                                sb.AppendFormat(", {0}", p);
                            }
                        }
                        sb.Append(");");
                        this.SqlCommand = sb.ToString();
                        break;
                    case DbObjectType.SqlTableFunction:
                        var sb2 = new StringBuilder();
                        // For [dbo].[Items] with @a this yields "SELECT * FROM [dbo].[Items]
                        // (@a);".
                        sb2.AppendFormat("SELECT * FROM {0} (", this.SpecificName);

                        for (int i = 0; i < parameters.Count(); i++)
                        {
                            var p = parameters.ElementAt(i);
                            if (i == 0)
                            {
                                sb2.AppendFormat("{0}", p);
                            }
                            else
                            {
                                sb2.AppendFormat(", {0}", p);
                            }
                        }
                        sb2.Append(");");
                        this.SqlCommand = sb2.ToString();
                        break;
                    // Other object types leave SqlCommand null.
                    default:
                        break;
                }

            }
        }

    }
}
