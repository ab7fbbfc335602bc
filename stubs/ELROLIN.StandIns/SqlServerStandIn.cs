// Stand-in for SQL Server, which can't be had here: a SQLite connection that accepts the T-SQL
// this library sends and ships, and nothing beyond it. It rewrites each command's text:
// CREATE PROCEDURE / EXECUTE (procedures are kept per database and expanded in place),
// "col += x", WITH(NOLOCK), ISNULL, SCOPE_IDENTITY(), [dbo]., IDENTITY(1,1) keys, (MAX) lengths,
// GO batch separators, a statement that opens with a bracketed sub-query, and a quoted date
// literal written 'yyyy-M-d (zero-padded, so it compares as the stored dates do).
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace ELROLIN.StandIns
{
    public class SqlServerStandInConnection : SqliteConnection
    {
        public SqlServerStandInConnection(string connectionString) : base(connectionString) { }

        public override SqliteCommand CreateCommand() =>
            new SqlServerStandInCommand { Connection = this, Transaction = Transaction };

        /// <summary>Runs a T-SQL script batch by batch, split on GO lines as sqlcmd does.</summary>
        public void ExecuteScript(string script)
        {
            if (State != System.Data.ConnectionState.Open) Open();
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(batch)) continue;
                using var command = CreateCommand();
                command.CommandText = batch;
                command.ExecuteNonQuery();
            }
        }
    }

    public class SqlServerStandInCommand : SqliteCommand
    {
        public override string CommandText
        {
            get => base.CommandText;
            set => base.CommandText = TSqlTranslator.Translate(value, Connection?.DataSource ?? "");
        }
    }

    public static class TSqlTranslator
    {
        private record Procedure(string[] Parameters, string Body);

        private static readonly ConcurrentDictionary<string, Procedure> Procedures = new();

        private static readonly Regex CreateProcedure = new(
            @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?\s*(.*?)\bAS\b(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex ExecuteProcedure = new(
            @"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?\s*(.*?)\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static string Translate(string sql, string database)
        {
            if (string.IsNullOrEmpty(sql)) return sql;

            var create = CreateProcedure.Match(sql);
            if (create.Success)
            {
                var parameters = Regex.Matches(create.Groups[2].Value, @"@\w+").Select(m => m.Value).ToArray();
                var body = Regex.Replace(create.Groups[3].Value.Trim(), @"^BEGIN\b(.*)\bEND\s*;?$", "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Procedures[Key(database, create.Groups[1].Value)] = new Procedure(parameters, body);
                return "SELECT 1 WHERE 0";
            }

            var execute = ExecuteProcedure.Match(sql);
            if (execute.Success)
            {
                if (!Procedures.TryGetValue(Key(database, execute.Groups[1].Value), out var procedure))
                    throw new InvalidOperationException($"Could not find stored procedure '{execute.Groups[1].Value}'.");
                var arguments = execute.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                sql = procedure.Body;
                for (var i = 0; i < procedure.Parameters.Length && i < arguments.Length; i++)
                {
                    sql = Regex.Replace(sql, Regex.Escape(procedure.Parameters[i]) + @"\b", arguments[i].Replace("$", "$$"));
                }
            }

            sql = Regex.Replace(sql, @"\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\w+)\s*\+=\s*", "$1 = $1 + ");
            sql = Regex.Replace(sql, @"\bBIGINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s*(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*\(\s*SELECT\b", "SELECT (SELECT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"'(\d{4})-(\d{1,2})-(\d{1,2})(?!\d)", m => $"'{m.Groups[1].Value}-{m.Groups[2].Value.PadLeft(2, '0')}-{m.Groups[3].Value.PadLeft(2, '0')}");
            return sql;
        }

        private static string Key(string database, string name) => database + "|" + name.ToLowerInvariant();
    }

    public static class SqlServerStandInExtensions
    {
        /// <summary>Points a context at the stand-in; each context gets its own connection.</summary>
        public static DbContextOptionsBuilder UseSqlServerStandIn(this DbContextOptionsBuilder builder, string connectionString) =>
            builder.UseSqlite(new SqlServerStandInConnection(connectionString), contextOwnsConnection: true);
    }
}
