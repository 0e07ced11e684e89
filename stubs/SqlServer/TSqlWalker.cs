// A plain stand-in for Microsoft SQL Server and the ERP database, for running the reports here;
// it holds no business rows. This file: the T-SQL handling. It parses a batch with ScriptDom,
// remembers the columns of the tables the statements make or change, and answers each SELECT
// that returns rows with an empty DataTable whose columns are the select list's names.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer.StandIn
{
    /// <summary>Parses and walks T-SQL batches; keeps the tables' columns for the whole process.</summary>
    internal static class TSqlWalker
    {
        /// <summary>
        /// Temporary tables created with # stay in this map across connections, unlike SQL Server,
        /// which drops a local temporary table when its session ends.
        /// </summary>
        private static readonly Dictionary<string, List<string>> Tables = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] Aggregates = { "COUNT", "COUNT_BIG", "SUM", "AVG", "MIN", "MAX", "STDEV", "STDEVP", "VAR", "VARP", "CHECKSUM_AGG", "STRING_AGG" };

        /// <summary>Runs a batch; answers its result sets in order, or throws when it does not parse.</summary>
        internal static List<DataTable> Run(string text)
        {
            IList<ParseError> errors;
            TSqlFragment fragment = new TSql170Parser(true).Parse(new StringReader(text), out errors);
            if (errors.Count > 0)
            {
                StringBuilder message = new StringBuilder("The batch does not parse:");
                foreach (ParseError error in errors)
                {
                    message.AppendFormat("{0}Msg {1}, Line {2}, Column {3}: {4}", Environment.NewLine, error.Number, error.Line, error.Column, error.Message);
                }
                throw new StandInException(message.ToString());
            }
            List<DataTable> results = new List<DataTable>();
            lock (Tables)
            {
                foreach (TSqlBatch batch in ((TSqlScript)fragment).Batches)
                {
                    Walk(batch.Statements, results);
                }
            }
            return results;
        }

        /// <summary>The key of a table or procedure name: no case, brackets, database or dbo. schema.</summary>
        internal static string Key(string schema, string name)
        {
            return string.IsNullOrEmpty(schema) || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? name : schema + "." + name;
        }

        internal static string Key(string dottedName)
        {
            string[] parts = dottedName.Replace("[", string.Empty).Replace("]", string.Empty).Trim().Split('.');
            return Key(parts.Length > 1 ? parts[parts.Length - 2] : null, parts[parts.Length - 1]);
        }

        #region Statements

        private static void Walk(IList<TSqlStatement> statements, List<DataTable> results)
        {
            foreach (TSqlStatement statement in statements)
            {
                Walk(statement, results);
            }
        }

        /// <summary>Follows blocks (IF: the first branch), keeps table columns, adds SELECT results.
        /// EXEC, INSERT, UPDATE, DELETE, DECLARE, SET ... return nothing.</summary>
        private static void Walk(TSqlStatement statement, List<DataTable> results)
        {
            List<string> columns;
            StatementList list = statement is BeginEndBlockStatement block ? block.StatementList : statement is TryCatchStatement tryCatch ? tryCatch.TryStatements : null;
            // Conditions are never evaluated: a SELECT in an ELSE branch or a CATCH block yields
            // no result here, though SQL Server would return it when that branch runs. A WHILE
            // body is walked once.
            TSqlStatement inner = statement is IfStatement ifStatement ? ifStatement.ThenStatement : statement is WhileStatement loop ? loop.Statement : null;
            if (list != null || inner != null)
            {
                Walk(list != null ? list.Statements : new TSqlStatement[] { inner }, results);
            }
            else if (statement is CreateTableStatement create && create.Definition != null)
            {
                Tables[Key(create.SchemaObjectName)] = Names(create.Definition.ColumnDefinitions);
            }
            else if (statement is AlterTableAddTableElementStatement add && Tables.TryGetValue(Key(add.SchemaObjectName), out columns))
            {
                columns.AddRange(Names(add.Definition.ColumnDefinitions));
            }
            else if (statement is AlterTableDropTableElementStatement drop && Tables.TryGetValue(Key(drop.SchemaObjectName), out columns))
            {
                foreach (AlterTableDropTableElement element in drop.AlterTableDropTableElements)
                {
                    if (element.TableElementType == TableElementType.Column)
                    {
                        columns.RemoveAll(delegate(string c) { return c.Equals(element.Name.Value, StringComparison.OrdinalIgnoreCase); });
                    }
                }
            }
            else if (statement is DropTableStatement dropTable)
            {
                foreach (SchemaObjectName name in dropTable.Objects)
                {
                    Tables.Remove(Key(name));
                }
            }
            else if (statement is SelectStatement select)
            {
                columns = Names(select.QueryExpression, Ctes(select.WithCtesAndXmlNamespaces));
                QuerySpecification first = First(select.QueryExpression);
                if (select.Into != null)
                {
                    Tables[Key(select.Into)] = columns;
                }
                else if (first == null || first.SelectElements.Count == 0 || !(first.SelectElements[0] is SelectSetVariable))
                {
                    results.Add(Result(select.QueryExpression as QuerySpecification, columns));
                }
            }
        }

        #endregion

        #region Select lists

        /// <summary>The output names of a query: its first select list, with * expanded.</summary>
        private static List<string> Names(QueryExpression query, Dictionary<string, List<string>> ctes)
        {
            List<string> names = new List<string>();
            QuerySpecification spec = First(query);
            List<KeyValuePair<string, List<string>>> sources = new List<KeyValuePair<string, List<string>>>();
            if (spec != null && spec.FromClause != null)
            {
                foreach (TableReference reference in spec.FromClause.TableReferences)
                {
                    AddSources(reference, ctes, sources);
                }
            }
            foreach (SelectElement element in spec == null ? new List<SelectElement>() : spec.SelectElements)
            {
                SelectStarExpression star = element as SelectStarExpression;
                string qualifier = star == null || star.Qualifier == null ? null : Last(star.Qualifier.Identifiers);
                if (element is SelectScalarExpression scalar)
                {
                    // The alias (AS [x], AS 'x', x = ...), else a column's own name, else unnamed.
                    ColumnReferenceExpression column = scalar.Expression as ColumnReferenceExpression;
                    names.Add(scalar.ColumnName != null ? scalar.ColumnName.Value
                        : column != null && column.MultiPartIdentifier != null ? Last(column.MultiPartIdentifier.Identifiers) : string.Empty);
                }
                for (int i = 0; star != null && i < sources.Count; i++)
                {
                    if (qualifier == null || qualifier.Equals(sources[i].Key, StringComparison.OrdinalIgnoreCase))
                    {
                        names.AddRange(sources[i].Value);
                    }
                }
            }
            return names;
        }

        /// <summary>Adds the tables of a FROM item, in order, as (alias or name, columns).</summary>
        private static void AddSources(TableReference reference, Dictionary<string, List<string>> ctes, List<KeyValuePair<string, List<string>>> sources)
        {
            List<string> columns;
            if (reference is JoinTableReference join)
            {
                AddSources(join.FirstTableReference, ctes, sources);
                AddSources(join.SecondTableReference, ctes, sources);
            }
            else if (reference is JoinParenthesisTableReference parenthesis)
            {
                AddSources(parenthesis.Join, ctes, sources);
            }
            else if (reference is NamedTableReference named)
            {
                SchemaObjectName name = named.SchemaObject;
                if (name.SchemaIdentifier != null || !ctes.TryGetValue(name.BaseIdentifier.Value, out columns))
                {
                    // A table the walker never saw created gives an empty column list, so SELECT *
                    // from it returns no columns. SQL Server refuses a batch that names a missing
                    // table.
                    Tables.TryGetValue(Key(name), out columns);
                }
                sources.Add(new KeyValuePair<string, List<string>>((named.Alias ?? name.BaseIdentifier).Value, columns ?? new List<string>()));
            }
            else if (reference is QueryDerivedTable derived)
            {
                columns = derived.Columns.Count > 0 ? Names(derived.Columns) : Names(derived.QueryExpression, ctes);
                sources.Add(new KeyValuePair<string, List<string>>(derived.Alias.Value, columns));
            }
            else if (reference is TableReferenceWithAlias other && other.Alias != null)
            {
                sources.Add(new KeyValuePair<string, List<string>>(other.Alias.Value, new List<string>()));
            }
        }

        private static Dictionary<string, List<string>> Ctes(WithCtesAndXmlNamespaces with)
        {
            Dictionary<string, List<string>> ctes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (CommonTableExpression cte in with == null ? new List<CommonTableExpression>() : with.CommonTableExpressions)
            {
                ctes[cte.ExpressionName.Value] = cte.Columns.Count > 0 ? Names(cte.Columns) : Names(cte.QueryExpression, ctes);
            }
            return ctes;
        }

        #endregion

        #region Results

        /// <summary>An empty result with unique column names. A SELECT that aggregates without GROUP BY, or has no FROM,
        /// returns its one row, as over empty tables: COUNT 0, other aggregates NULL, ISNULL/COALESCE their first
        /// non-NULL argument, literals their value, CAST/CONVERT their operand; the stand-in computes nothing else (NULL).</summary>
        private static DataTable Result(QuerySpecification spec, List<string> names)
        {
            DataTable table = new DataTable();
            bool single = spec != null && spec.SelectElements.Count == names.Count
                && (spec.FromClause == null || (spec.GroupByClause == null && new AggregateFinder().Find(spec.SelectElements)));
            object[] row = new object[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                SelectScalarExpression scalar = single ? spec.SelectElements[i] as SelectScalarExpression : null;
                row[i] = (scalar == null ? null : Value(scalar.Expression)) ?? DBNull.Value;
                string name = names[i];
                for (int n = 1; name.Length > 0 && table.Columns.Contains(name); n++)
                {
                    name = names[i] + n;
                }
                table.Columns.Add(name, row[i] == DBNull.Value ? typeof(object) : row[i].GetType());
            }
            if (single)
            {
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>An expression's value over empty tables, or null where the stand-in does not compute it.</summary>
        private static object Value(ScalarExpression expression)
        {
            FunctionCall call = expression as FunctionCall;
            string function = call == null || call.OverClause != null || call.CallTarget != null ? null : call.FunctionName.Value.ToUpperInvariant();
            if (function == "COUNT") return 0;
            if (function == "COUNT_BIG") return 0L;
            if (function == "ISNULL" || function == "COALESCE" || expression is CoalesceExpression)
            {
                IList<ScalarExpression> arguments = call != null ? call.Parameters : ((CoalesceExpression)expression).Expressions;
                foreach (ScalarExpression argument in arguments)
                {
                    object value = Value(argument);
                    if (value != null) return value;
                }
            }
            // An integer literal beyond the int range throws here, while SQL Server types such a
            // constant as numeric.
            if (expression is IntegerLiteral) return int.Parse(((Literal)expression).Value, CultureInfo.InvariantCulture);
            if (expression is NumericLiteral) return decimal.Parse(((Literal)expression).Value, CultureInfo.InvariantCulture);
            if (expression is StringLiteral) return ((Literal)expression).Value;
            if (expression is ParenthesisExpression) return Value(((ParenthesisExpression)expression).Expression);
            if (expression is CastCall) return Value(((CastCall)expression).Parameter);
            if (expression is ConvertCall) return Value(((ConvertCall)expression).Parameter);
            return null;
        }

        /// <summary>Finds an aggregate call in select items, outside subqueries.</summary>
        private sealed class AggregateFinder : TSqlFragmentVisitor
        {
            private bool _Found;

            public bool Find(IList<SelectElement> elements)
            {
                foreach (SelectElement element in elements)
                {
                    element.Accept(this);
                }
                return _Found;
            }

            public override void ExplicitVisit(ScalarSubquery node)
            {
            }

            public override void Visit(FunctionCall node)
            {
                _Found |= node.OverClause == null && node.CallTarget == null && Array.IndexOf(Aggregates, node.FunctionName.Value.ToUpperInvariant()) >= 0;
            }
        }

        #endregion

        #region Helpers

        private static QuerySpecification First(QueryExpression query)
        {
            if (query is BinaryQueryExpression binary)
            {
                return First(binary.FirstQueryExpression);
            }
            return query is QueryParenthesisExpression parenthesis ? First(parenthesis.QueryExpression) : query as QuerySpecification;
        }

        private static string Key(SchemaObjectName name)
        {
            return Key(name.SchemaIdentifier == null ? null : name.SchemaIdentifier.Value, name.BaseIdentifier.Value);
        }

        private static string Last(IList<Identifier> identifiers)
        {
            return identifiers[identifiers.Count - 1].Value;
        }

        private static List<string> Names(IList<Identifier> identifiers)
        {
            return new List<Identifier>(identifiers).ConvertAll(delegate(Identifier i) { return i.Value; });
        }

        private static List<string> Names(IList<ColumnDefinition> definitions)
        {
            return new List<ColumnDefinition>(definitions).ConvertAll(delegate(ColumnDefinition d) { return d.ColumnIdentifier.Value; });
        }

        #endregion
    }
}
