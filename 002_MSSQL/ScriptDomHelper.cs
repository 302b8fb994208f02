/*
 * Static T-SQL helpers built on the ScriptDom parser. GetTSqlFragmentFromText is the shared
 * parsing step that most methods go through. GetSqlFragmentVisitor runs a visitor over the
 * resulting tree, which is how GetDeclareVariables and GetProcedureParameters collect
 * DeclareVariableParse and ProcedureParameterParse objects. GetLiteralValue turns a literal's text
 * into a CLR value and is the fallback those parse classes use for defaults. The remaining methods
 * work on the token stream: they pull table names that follow FROM or JOIN, strip comments,
 * flatten text to one line, report parse errors as JSON and serialize tokens to XML.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json.Linq;
using Obnelio.Common.ToolKit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Obnelio.AdoNet.MSSQL
{
    /// <summary>
    /// ScriptDom工具类
    /// </summary>
    [DebuggerNonUserCode]
    internal static class ScriptDomHelper
    {
        /// <summary>
        /// 通过sqlText语句获取表名列表
        /// </summary>
        /// <param name="sqlText">sql语句</param>
        /// <returns></returns>
        public static IEnumerable<string> GetTableNamesFromSQL(string sqlText)
        {
            // Null or empty text returns an empty list without tokenizing.
            var tableNames = new List<string>();
            if (string.IsNullOrEmpty(sqlText))
            {
                return tableNames;
            }
            IList<ParseError> errors;
            // Only this parser's tokenizer is used; parse errors are collected in errors but do
            // not stop the scan.
            TSql120Parser tSql120Parser = new TSql120Parser(true);
            TSqlTokenType[] tableKeywordTypes = new TSqlTokenType[]
            {
                TSqlTokenType.From,
                TSqlTokenType.Join
            };
            TSqlTokenType[] identifierTypes = new TSqlTokenType[]
            {
                TSqlTokenType.Identifier,
                TSqlTokenType.QuotedIdentifier
            };
            StringBuilder stringBuilder = new StringBuilder();
            using (TextReader textReader = new StringReader(sqlText))
            {
                IList<TSqlParserToken> tokenStream = tSql120Parser.GetTokenStream(textReader, out errors);
                // For every FROM or JOIN keyword, the inner loop looks forward past any left
                // parentheses; the first other token must be an identifier, otherwise nothing is
                // recorded for that keyword.
                for (int i = 0; i < tokenStream.Count; i++)
                {
                    if (tableKeywordTypes.Contains(tokenStream[i].TokenType))
                    {
                        for (int j = i + 1; j < tokenStream.Count; j++)
                        {
                            TSqlParserToken tSqlParserToken = tokenStream[j];
                            if (tSqlParserToken.TokenType != TSqlTokenType.LeftParenthesis)
                            {
                                if (!identifierTypes.Contains(tSqlParserToken.TokenType))
                                {
                                    break;
                                }
                                stringBuilder.Clear();
                                ScriptDomHelper.GetQuotedIdentifier(tSqlParserToken, stringBuilder);
                                // Extends the name while the next two tokens are exactly a dot and
                                // an identifier, so the tokens Identifier dbo, Dot and
                                // QuotedIdentifier [Orders] become "[dbo].[Orders]"; any other
                                // token between them ends the name.
                                while (j + 2 < tokenStream.Count && tokenStream[j + 1].TokenType == TSqlTokenType.Dot && identifierTypes.Contains(tokenStream[j + 2].TokenType))
                                {
                                    stringBuilder.Append(tokenStream[j + 1].Text);
                                    ScriptDomHelper.GetQuotedIdentifier(tokenStream[j + 2], stringBuilder);
                                    // Moves past the dot and the identifier just consumed.
                                    j += 2;
                                }
                                tableNames.Add(stringBuilder.ToString());
                                break;
                            }
                        }
                    }
                }
                // Duplicates are dropped and the names are sorted before they are returned.
                return from tableName in tableNames.Distinct<string>()
                       orderby tableName
                       select tableName;
            }
        }
        /// <summary>
        /// Appends one name part: a plain identifier is wrapped in square brackets and a quoted one
        /// is kept as written, so Orders becomes [Orders]. A null token appends nothing; any other
        /// token type throws ArgumentException.
        /// </summary>
        private static void GetQuotedIdentifier(TSqlParserToken token, StringBuilder sb)
        {
            if (token == null)
            {
                return;
            }
            if (sb == null)
            {
                sb = new StringBuilder();
            }
            TSqlTokenType tokenType = token.TokenType;
            if (tokenType == TSqlTokenType.Identifier)
            {
                sb.Append('[').Append(token.Text).Append(']');
                return;
            }
            if (tokenType == TSqlTokenType.QuotedIdentifier)
            {
                sb.Append(token.Text);
                return;
            }
            throw new ArgumentException("Error: expected TokenType of token should be TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier");
        }

        /// <summary>
        /// 解析 [DECLARE]变量sqltext
        /// e.g. 
        /// DECLARE @VariableName varchar(max)='default_value'
        /// DECLARE @VariableName DateTime2(7)='default_value'
        /// </summary>
        /// <param name="sqlText"></param>
        /// <returns></returns>
        public static IList<DeclareVariableParse> GetDeclareVariables(string sqlText)
        {
            IList<ParseError> errors;
            // Parse errors are ignored; the whole tree is visited, and text that yields no
            // fragment leaves the visitor's list empty.
            var visitor = ScriptDomHelper.GetSqlFragmentVisitor<SqlTextParseVisitor>(sqlText, out errors, false);
            if (visitor == null)
            {
                return new List<DeclareVariableParse>();
            }
            return visitor.SqlTextVariables;
        }

        /// <summary>
        /// 解析Store Procedure[sqlRoutineDefinition] 参数列表
        /// e.g.
        /// CREATE PROCEDURE [dbo].[uspGetEmployeeManagers]  
        ///    @BusinessEntityID [int], 
        ///    @name varchar(max)='default_value'
        /// </summary>
        /// <param name="sqlRoutineDefinition"></param>
        /// <returns></returns>
        public static IList<ProcedureParameterParse> GetProcedureParameters(string sqlRoutineDefinition)
        {
            if (sqlRoutineDefinition == null)
            {
                return new List<ProcedureParameterParse>();
            }

            var text = sqlRoutineDefinition;
            // When the text contains "begin" in any letter case, only the first piece SplitString
            // yields is kept. Comments are then stripped, and a minimal body is appended so that
            // the header alone parses as a complete procedure and the original body is not parsed.
            if (text.ToLower().Contains("begin"))
            {
                text = StringHelper.SplitString(text, "begin", true).FirstOrDefault();
                text = ScriptDomHelper.RemoveCommentsFromSQL(text);
                text = $"{text} begin SET NOCOUNT OFF; end";
            }
            IList<ParseError> errors;
            var visitor = ScriptDomHelper.GetSqlFragmentVisitor<SqlRoutineVisitor>(text, out errors, false);
            // If the shortened text does not parse cleanly, the untouched definition is parsed
            // instead; errors from that second attempt are not checked.
            if (errors.Any())
            {
                visitor = ScriptDomHelper.GetSqlFragmentVisitor<SqlRoutineVisitor>(sqlRoutineDefinition, out errors, false);
            }

            if (visitor == null)
            {
                return new List<ProcedureParameterParse>();
            }

            return visitor.ProcedureParameters;
        }

        /// <summary>
        /// 转换为指定类型
        /// </summary>
        /// <param name="literal"></param>
        /// <returns></returns>
        public static object GetLiteralValue(Literal literal)
        {
            // The result stays DBNull.Value for a null literal, null text, an explicit NULL and
            // any ODBC kind other than date, time, timestamp or guid.
            object defaultValue = DBNull.Value;
            if (literal == null || literal.Value == null)
                return defaultValue;

            string str = literal.Value;
            switch (literal.LiteralType)
            {
                // Integer literals become int; Real, Money and Numeric literals become decimal.
                case LiteralType.Integer:
                    defaultValue = JsonHelper.ConvertObject<int>(str);
                    break;
                case LiteralType.Real:
                    defaultValue = JsonHelper.ConvertObject<decimal>(str);
                    break;
                case LiteralType.Money:
                    defaultValue = JsonHelper.ConvertObject<decimal>(str);
                    break;
                // Binary, Default, Max and Identifier literals are all passed to
                // ByteContertHelper.StringToByteArray.
                case LiteralType.Binary:
                    defaultValue = ByteContertHelper.StringToByteArray(str);
                    break;
                case LiteralType.String:
                    defaultValue = str?.ToString();
                    break;
                case LiteralType.Null:
                    defaultValue = DBNull.Value;
                    break;
                case LiteralType.Default:
                    defaultValue = ByteContertHelper.StringToByteArray(str);
                    break;
                case LiteralType.Max:
                    defaultValue = ByteContertHelper.StringToByteArray(str);
                    break;
                case LiteralType.Odbc:
                    // An Odbc literal's kind is read through the OdbcLiteral subclass; date, time
                    // and timestamp all become DateTime, and guid becomes Guid.
                    var odbcLiteralType = ((OdbcLiteral)literal).OdbcLiteralType;
                    if (odbcLiteralType == OdbcLiteralType.Date)
                    {
                        defaultValue = JsonHelper.ConvertObject<DateTime>(str);
                    }
                    else if (odbcLiteralType == OdbcLiteralType.Guid)
                    {
                        defaultValue = JsonHelper.ConvertObject<Guid>(str);
                    }
                    else if (odbcLiteralType == OdbcLiteralType.Time)
                    {
                        defaultValue = JsonHelper.ConvertObject<DateTime>(str);
                    }
                    else if (odbcLiteralType == OdbcLiteralType.Timestamp)
                    {
                        defaultValue = JsonHelper.ConvertObject<DateTime>(str);
                    }
                    break;
                case LiteralType.Identifier:
                    defaultValue = ByteContertHelper.StringToByteArray(str);
                    break;
                case LiteralType.Numeric:
                    defaultValue = JsonHelper.ConvertObject<decimal>(str);
                    break;
                // Any other literal kind keeps its raw text.
                default:
                    defaultValue = literal.Value;
                    break;
            }
            return defaultValue;
        }

        /// <summary>
        /// Always returns a new visitor, even for empty or unparseable text; in that case nothing
        /// is visited and the visitor's collections stay empty. Accept starts the walk at the root
        /// fragment, while AcceptChildren starts at its children. errors carries the parser's
        /// errors unchanged.
        /// </summary>
        public static T GetSqlFragmentVisitor<T>(string sqlText, out IList<ParseError> errors, bool isAcceptChildren = false) where T : TSqlFragmentVisitor, new()
        {
            T visitor = Activator.CreateInstance<T>();
            TSqlFragment tSqlFragmentFromText = ScriptDomHelper.GetTSqlFragmentFromText(sqlText, out errors);
            if (tSqlFragmentFromText != null)
            {
                if (isAcceptChildren)
                {
                    tSqlFragmentFromText.AcceptChildren(visitor);
                }
                else
                {
                    tSqlFragmentFromText.Accept(visitor);
                }
            }
            return visitor;
        }

        /// <summary>
        /// GetXmlFromSql
        /// </summary>
        /// <param name="sqlText"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public static XElement SqlTextToXml(string sqlText, out IList<ParseError> errors)
        {
            TSqlFragment tSqlFragmentFromText = ScriptDomHelper.GetTSqlFragmentFromText(sqlText, out errors);
            // Empty text, or text for which the parser returns no fragment, yields an empty root
            // element.
            string content = "<root />";
            if (tSqlFragmentFromText != null)
            {
                IList<TSqlParserToken> scriptTokenStream = tSqlFragmentFromText.ScriptTokenStream;
                // The serializer is built for the token list's runtime type, and the written text
                // is parsed back into an XElement.
                var xmlSerializer = new XmlSerializer(scriptTokenStream.GetType());
                using (var stringWriter = new StringWriter())
                {
                    var xmlWriter = XmlWriter.Create(stringWriter);
                    xmlSerializer.Serialize(xmlWriter, scriptTokenStream);
                    content = stringWriter.ToString();
                }
            }
            return XElement.Parse(content);
        }

        /// <summary>
        /// 移除SQL注释内容
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static string RemoveCommentsFromSQL(string sql)
        {
            // Null input returns an empty string, and so does text for which the parser returns no
            // fragment.
            if (sql == null)
                return string.Empty;
            IList<ParseError> errors;
            var tSqlFragment = ScriptDomHelper.GetTSqlFragmentFromText(sql, out errors);
            if (tSqlFragment == null || tSqlFragment.ScriptTokenStream == null)
                return string.Empty;
            return string.Join(string.Empty,
                   tSqlFragment.ScriptTokenStream
                     .Where(x => x.TokenType != TSqlTokenType.MultilineComment)
                     .Where(x => x.TokenType != TSqlTokenType.SingleLineComment)
                     .Select(x => x.Text)
            );
        }
        public static string SqlTextToSingleLine(string sql)
        {
            sql = ScriptDomHelper.RemoveCommentsFromSQL(sql);
            // After comments are stripped, the chained replaces turn tabs and line breaks into
            // spaces, add a space after each comma, drop a space before a comma, add a space
            // before "(" and after ")", collapse runs of whitespace and trim. For example, "SELECT
            // f(a ,b)" becomes "SELECT f (a, b)".
            return Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(sql, @"\t|\n|\r", " "), ",", ", "), " ,", ","), @"(\()", " ("), @"(\))", ") "), @"\s+", " ").Trim();
        }


        public static string GetErrorsParseSql(string sql)
        {
            // Null becomes empty text, which the parsing step treats as having no errors, so the
            // result is an empty string.
            if (string.IsNullOrEmpty(sql))
                sql = string.Empty;
            IList<ParseError> errors;
            ScriptDomHelper.GetTSqlFragmentFromText(sql, out errors);
            if (errors != null && errors.Any())
            {
                // Parse errors are returned as JSON array text; no errors gives an empty string.
                return JToken.FromObject(errors).ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// 转换sqlText成指定的片段
        /// </summary>
        /// <param name="sqlText"></param>
        /// <returns></returns>
        public static TSqlFragment GetTSqlFragmentFromText(string sqlText, out IList<ParseError> errors)
        {
            // Null or empty text gives a null fragment and an empty error list rather than a null
            // one.
            if (string.IsNullOrEmpty(sqlText))
            {
                errors = new List<ParseError>();
                return null;
            }
            TSqlFragment result;
            using (TextReader textReader = new StringReader(sqlText))
            {
                // Parses with the TSql110Parser grammar with quoted identifiers enabled; the
                // parser fills errors, and whatever fragment it returns is passed on unchanged.
                TSqlParser tSqlParser = new TSql110Parser(true);
                result = tSqlParser.Parse(textReader, out errors);
            }
            return result;
        }
    }
}
