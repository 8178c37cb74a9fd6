// Stand-in for SQL Server: runs the T-SQL that a client sends on PostgreSQL. ScriptDom parses it; each
// statement is written out again in PostgreSQL's words and run through Npgsql on the PostgreSQL
// connection of that client. IF is decided here, and its block run statement by statement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

class Session(NpgsqlConnection pg)
{
    public void RunBatch(Tds tds, string tsql, Dictionary<string, string> args)
    {
        var script = (TSqlScript)new TSql170Parser(true).Parse(new StringReader(tsql), out var errors);
        if (errors.Count > 0)
            throw new Exception($"Incorrect syntax near line {errors[0].Line}: {errors[0].Message}");
        foreach (var statement in script.Batches.SelectMany(b => b.Statements))
            Run(tds, statement, args);
    }

    void Run(Tds tds, TSqlStatement statement, Dictionary<string, string> args)
    {
        var names = new List<string>();
        switch (statement)
        {
            case IfStatement i:
                var sql = "SELECT " + Sql(i.Predicate, names);
                var chosen = Execute(null, sql, names, args) == "t" ? i.ThenStatement : i.ElseStatement;
                if (chosen != null)
                    Run(tds, chosen, args);
                break;
            case BeginEndBlockStatement block:
                foreach (var s in block.StatementList.Statements)
                    Run(tds, s, args);
                break;
            case CreateFunctionStatement f:
                var parameters = f.Parameters.Select(p => p.VariableName.Value.TrimStart('@') + " " + Sql(p.DataType, null));
                // A function body is accepted only when it is a single RETURN, optionally inside
                // BEGIN and END. Single throws for anything longer, whereas SQL Server accepts
                // multi-statement functions.
                var body = f.StatementList.Statements.Single() is BeginEndBlockStatement b ? b.StatementList.Statements.Single() : f.StatementList.Statements.Single();
                Execute(tds, $"CREATE FUNCTION {Sql(f.Name, null)}({string.Join(", ", parameters)}) RETURNS {Sql(((ScalarFunctionReturnType)f.ReturnType).DataType, null)} " +
                    $"LANGUAGE sql AS $$ SELECT {Sql(((ReturnStatement)body).Expression, null)} $$", names, args);
                break;
            case ExecuteStatement e: // sp_getapplock: an exclusive lock on the resource, held to the transaction's end
                // Any EXEC is taken as sp_getapplock and only its first parameter is used. Lock
                // mode, owner and timeout are ignored and no return status is sent, whereas SQL
                // Server honours them and returns a status.
                var resource = ((ExecutableProcedureReference)e.ExecuteSpecification.ExecutableEntity).Parameters[0].ParameterValue;
                Execute(null, $"SELECT pg_advisory_xact_lock(hashtext({Sql(resource, names)}))", names, args);
                break;
            default:
                // Statements are rewritten only for the cases Edits handles. Other T-SQL forms
                // reach PostgreSQL as written.
                Execute(tds, Sql(statement, names), names, args);
                break;
        }
    }

    public string Execute(Tds tds, string sql, List<string> names, Dictionary<string, string> args)
    {
        using var command = new NpgsqlCommand(sql, pg) { AllResultTypesAreUnknown = true };
        foreach (var name in names)
            command.Parameters.Add(new NpgsqlParameter { Value = (object)args[name] ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown });
        using var reader = command.ExecuteReader();
        string first = null;
        long rows = 0;
        if (reader.FieldCount > 0)
        {
            tds?.ColumnMetadata(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList());
            while (reader.Read())
            {
                var values = Enumerable.Range(0, reader.FieldCount).Select(k => reader.IsDBNull(k) ? null : reader.GetString(k)).ToList();
                first ??= values[0];
                tds?.Row(values);
                rows++;
            }
        }
        tds?.Done(Tds.More | Tds.Count, reader.FieldCount > 0 ? Tds.Select : 0, reader.FieldCount > 0 ? rows : reader.RecordsAffected);
        return first;
    }

    // The fragment's text in PostgreSQL's words. Variables become $1, $2, ... in the order of names;
    // with no names (a function's body), they stand for the function's parameters of the same name.
    static string Sql(TSqlFragment fragment, List<string> names)
    {
        var edits = new Edits();
        fragment.Accept(edits);
        var text = new StringBuilder();
        for (int k = fragment.FirstTokenIndex; k <= fragment.LastTokenIndex; k++)
        {
            var token = fragment.ScriptTokenStream[k];
            if (edits.Replace.TryGetValue(k, out var replacement))
                text.Append(replacement);
            else if (token.TokenType == TSqlTokenType.QuotedIdentifier)
                text.Append(token.Text[1..^1]);
            else if (token.TokenType == TSqlTokenType.Variable && names != null)
            {
                int n = names.FindIndex(v => v.Equals(token.Text, StringComparison.OrdinalIgnoreCase));
                if (n < 0)
                    names.Add(token.Text);
                text.Append('$').Append(n < 0 ? names.Count : n + 1);
            }
            else
                text.Append(token.TokenType == TSqlTokenType.Variable ? token.Text[1..] : token.Text);
            if (edits.After.TryGetValue(k, out var after))
                text.Append(after);
        }
        return text.ToString();
    }

    // What T-SQL says otherwise than PostgreSQL: TOP n, alias = expr, datetime, varchar(max).
    class Edits : TSqlFragmentVisitor
    {
        public readonly Dictionary<int, string> Replace = new(), After = new();

        void Blank(int from, int to)
        {
            for (int k = from; k <= to; k++)
                Replace[k] = "";
        }

        public override void Visit(QuerySpecification node)
        {
            if (node.TopRowFilter == null)
                return;
            Blank(node.TopRowFilter.FirstTokenIndex, node.TopRowFilter.LastTokenIndex);
            After[node.LastTokenIndex] = After.GetValueOrDefault(node.LastTokenIndex) + " LIMIT " + Sql(node.TopRowFilter.Expression, null);
        }

        public override void Visit(SelectScalarExpression node)
        {
            if (node.ColumnName == null || node.ColumnName.FirstTokenIndex > node.Expression.FirstTokenIndex)
                return;
            Blank(node.ColumnName.FirstTokenIndex, node.Expression.FirstTokenIndex - 1);
            After[node.Expression.LastTokenIndex] = " AS " + node.ColumnName.Value + After.GetValueOrDefault(node.Expression.LastTokenIndex);
        }

        public override void Visit(SqlDataTypeReference node)
        {
            bool max = node.Parameters.Any(p => p is MaxLiteral);
            if (node.SqlDataTypeOption != SqlDataTypeOption.DateTime && !max)
                return;
            Blank(node.FirstTokenIndex, node.LastTokenIndex);
            Replace[node.FirstTokenIndex] = max ? "text" : "timestamp(3)";
        }
    }
}
