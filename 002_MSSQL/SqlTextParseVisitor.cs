/*
 * Collects a DeclareVariableParse for each variable in every DECLARE statement the tree walk
 * reaches; GetDeclareVariables returns this list.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Collections.Generic;

namespace Obnelio.AdoNet.MSSQL
{
    internal class SqlTextParseVisitor : TSqlFragmentVisitor
    {
        public IList<DeclareVariableParse> SqlTextVariables { get; private set; }

        public SqlTextParseVisitor()
        {
            SqlTextVariables = new List<DeclareVariableParse>();
        }
        public override void ExplicitVisit(DeclareVariableStatement node)
        {
            if (node != null)
            {
                // One statement can declare several variables, so DECLARE @a int, @b int adds two
                // entries.
                foreach (var item in node.Declarations)
                {
                    var parameter = new DeclareVariableParse(item);
                    SqlTextVariables.Add(parameter);
                }
            }
        }
    }
}
