/*
 * Turns one parsed stored-procedure parameter into flat values: its name, VARYING flag, direction
 * modifier, type name parts, nullability, source text and default value. The constructor follows
 * the same steps as DeclareVariableParse. SqlRoutineVisitor builds one instance for each parameter
 * it meets.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Obnelio.Common.ToolKit;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Obnelio.AdoNet.MSSQL
{
    internal class ProcedureParameterParse
    {
        public string VariableName { get; private set; }
        public bool IsVarying { get; private set; }
        public ParameterModifier Modifier { get; private set; }
        public IEnumerable<string> DataTypes { get; private set; }
        public bool Nullable { get; private set; }
        public bool IsHasDefaultValue { get; private set; }
        public object DefaultValue { get; private set; }
        public Type ValueClrType { get; private set; }
        public string Definition { get; private set; }

        public ProcedureParameterParse(ProcedureParameter input)
        {
            // A null parameter leaves every property at its default, so DefaultValue is null here
            // rather than DBNull.
            if (input == null)
                return;

            if (input.VariableName != null)
                VariableName = input.VariableName.Value;

            IsVarying = input.IsVarying;
            Modifier = input.Modifier;


            DefaultValue = DBNull.Value;

            Nullable = input.Nullable != null ? input.Nullable.Nullable : false;

            IList<TSqlParserToken> list = new List<TSqlParserToken>();
            // Gathers the tokens from the parameter's first token up to, but not including, the
            // first token whose offset reaches StartOffset plus FragmentLength.
            foreach (var item in input.ScriptTokenStream.Skip(input.FirstTokenIndex))
            {
                if (item.Offset >= input.StartOffset + input.FragmentLength)
                    break;
                list.Add(item);
            }
            Definition = StringHelper.StringConcate(list.Select(i => i.Text), " ");
            // Any equals-sign token in that span marks a default, e.g. "@p int = 1".
            IsHasDefaultValue = list.Where(i => i.TokenType == TSqlTokenType.EqualsSign).Any();
            if (input.DataType != null)
            {
                if (input.DataType.Name != null && input.DataType.Name.Identifiers != null)
                    DataTypes = input.DataType.Name.Identifiers.Select(i => i.Value);
                if (DataTypes != null && DataTypes.Any())
                {
                    // Only the first type-name identifier decides the CLR type; for dbo.MyType
                    // that identifier is "dbo".
                    ValueClrType = SqlDbTypeHelper.GetClrType(DataTypes.FirstOrDefault(), false);
                }
            }

            // A non-literal default is treated like NULL: "@d datetime = GETDATE()" is a function
            // call, not a Literal, so DefaultValue ends up DBNull.
            string str = (input.Value != null) ?
                (input.Value is Literal ? (input.Value as Literal).Value : "null") : "null";
            if (str.Equals("null", StringComparison.InvariantCultureIgnoreCase))
            {
                DefaultValue = DBNull.Value;
                return;
            }

            // When the CLR type is known, the literal text is converted to that type; otherwise
            // GetLiteralValue picks a type from the literal's kind.
            if (ValueClrType != null)
            {
                DefaultValue = JsonHelper.ConvertObject(ValueClrType, str, DBNull.Value, false);
                return;
            }
            if (input.Value != null && input.Value is Literal)
            {
                DefaultValue = ScriptDomHelper.GetLiteralValue(input.Value as Literal);
            }
        }
    }
}
