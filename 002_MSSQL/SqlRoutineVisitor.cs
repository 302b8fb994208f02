/*
 * Collects a ProcedureParameterParse for each ProcedureParameter node the tree walk reaches, in
 * visit order; GetProcedureParameters reads this list after walking a procedure definition.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Collections.Generic;

namespace Obnelio.AdoNet.MSSQL
{
    internal class SqlRoutineVisitor : TSqlFragmentVisitor
    {
        public IList<ProcedureParameterParse> ProcedureParameters { get; private set; }

        public SqlRoutineVisitor()
        {
            ProcedureParameters = new List<ProcedureParameterParse>();
        }

        /// <summary>
        /// This override does not call the base method, so nodes inside a parameter are not walked
        /// further.
        /// </summary>
        public override void ExplicitVisit(ProcedureParameter node)
        {
            if (ProcedureParameters == null)
                ProcedureParameters = new List<ProcedureParameterParse>();
            if (node != null)
            {
                var parameter = new ProcedureParameterParse(node);
                ProcedureParameters.Add(parameter);
            }
        }
    }
}
