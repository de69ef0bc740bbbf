/*
 * Serves each client connection from one open SQLite connection: Run rewrites the T-SQL text with
 * regular expressions, handles PRINT, transaction, IF XACT_STATE and database lines itself, and
 * passes the remaining statements to SQLite through Flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// One client connection: its current database, an SQLite file in the data folder, and the
    /// T-SQL of its batches, rewritten line by line into what SQLite runs. Statements that reach
    /// SQLite are separated with ';'.
    /// </summary>
    public class Session : IDisposable
    {
        private const RegexOptions Ignore = RegexOptions.IgnoreCase;
        private readonly string folder;
        private SqliteConnection database;
        private bool inTransaction;

        public Session(string folder)
        {
            this.folder = folder;
        }

        public void Dispose()
        {
            // Closing the SQLite connection rolls back what the client left open.
            if (database != null) database.Dispose();
        }

        private string FileOf(string name)
        {
            return Path.Combine(folder, name.ToLowerInvariant() + ".db");
        }

        private bool Exists(string name)
        {
            return name.Equals("master", StringComparison.OrdinalIgnoreCase) || File.Exists(FileOf(name));
        }

        public void Use(string name)
        {
            if (!Exists(name))
                throw new Exception(string.Format("Cannot open database \"{0}\": it does not exist.", name));
            Dispose();
            inTransaction = false;
            database = new SqliteConnection("Data Source=" + FileOf(name) + ";Pooling=False");
            database.Open();
        }

        public void Run(string sql, List<KeyValuePair<string, object>> parameters, Reply reply)
        {
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", Ignore);
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES", "(SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", Ignore);
            // SCHEMATA holds only dbo here, so a count for any other schema is 0, while SQL Server
            // lists every schema of the database.
            sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.SCHEMATA", "(SELECT 'dbo' AS SCHEMA_NAME)", Ignore);
            sql = Regex.Replace(sql, @"sys\.databases", match => Databases(), Ignore);
            var pending = new StringBuilder();
            bool skipping = false, branchTaken = false;
            try
            {
                foreach (var line in sql.Split('\n').Select(text => text.Trim()))
                {
                    var statement = pending.ToString().Trim();
                    Match match;
                    if (skipping)
                    {
                        skipping = !Regex.IsMatch(line, @"^END$", Ignore);
                    }
                    else if (statement.Length > 0 && !statement.EndsWith(";"))
                    {
                        // Inside a statement that goes on over several lines.
                        pending.AppendLine(line);
                    }
                    else if ((match = Regex.Match(line, @"^(ELSE\s+)?IF\s+XACT_STATE\(\)\s*=\s*(-?\d)", Ignore)).Success)
                    {
                        // The BEGIN ... END block after it runs only when no branch before it did.
                        Flush(pending, parameters, reply);
                        if (match.Groups[1].Length == 0) branchTaken = false;
                        skipping = branchTaken || (inTransaction ? 1 : 0) != int.Parse(match.Groups[2].Value);
                        branchTaken |= !skipping;
                    }
                    else if ((match = Regex.Match(line, @"^PRINT\s+'(.*)'\s*;?$", Ignore)).Success)
                    {
                        Flush(pending, parameters, reply);
                        reply.Message(0xAB, 0, 0, match.Groups[1].Value.Replace("''", "'"));
                    }
                    else if ((match = Regex.Match(line, @"^(BEGIN|COMMIT|ROLLBACK)\s+TRAN(SACTION)?\s*;?$", Ignore)).Success)
                    {
                        Flush(pending, parameters, reply);
                        Execute(match.Groups[1].Value);
                        // A BEGIN while a transaction is open fails in SQLite, where SQL Server
                        // would nest it and raise @@TRANCOUNT.
                        inTransaction = match.Groups[1].Value.ToUpperInvariant() == "BEGIN";
                    }
                    else if ((match = Regex.Match(line, @"^(CREATE(?=\s+DATABASE)|DROP(?=\s+DATABASE)|USE)\s+(DATABASE\s+)?\[?([^\]\s;]+)", Ignore)).Success)
                    {
                        Flush(pending, parameters, reply);
                        var name = match.Groups[3].Value;
                        var command = match.Groups[1].Value.ToUpperInvariant();
                        var exists = Exists(name);
                        if (command == "USE") Use(name);
                        else if ((command == "CREATE") == exists)
                            throw new Exception(string.Format("Database '{0}' {1}.", name, exists ? "already exists" : "does not exist"));
                        else if (exists) File.Delete(FileOf(name));
                        else File.WriteAllBytes(FileOf(name), new byte[0]);
                    }
                    else if (!Regex.IsMatch(line, @"^(SET\s.*|BEGIN|END|--.*)$", Ignore))
                    {
                        pending.AppendLine(line);
                    }
                }
                Flush(pending, parameters, reply);
                reply.Done(0, 0);
            }
            catch (Exception ex)
            {
                // As with XACT_ABORT ON: an error rolls back the open transaction and ends the batch.
                if (inTransaction) Execute("ROLLBACK");
                inTransaction = false;
                // Every error is reported as number 50000, class 16, whatever its cause, unlike
                // SQL Server, which reports each error's own number.
                reply.Message(0xAA, 50000, 16, ex.Message);
                reply.Done(2, 0);
            }
        }

        private void Execute(string sql)
        {
            using (var command = new SqliteCommand(sql, database))
            {
                command.ExecuteNonQuery();
            }
        }

        private void Flush(StringBuilder pending, List<KeyValuePair<string, object>> parameters, Reply reply)
        {
            var sql = pending.ToString();
            pending.Clear();
            if (sql.Trim().Length == 0) return;
            using (var command = new SqliteCommand(sql, database))
            {
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) reply.Rows(reader);
                    } while (reader.NextResult());
                }
            }
        }

        /// <summary>
        /// sys.databases as a table of the data folder's files, master first; names compare
        /// without regard to case.
        /// </summary>
        private string Databases()
        {
            var names = Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension)
                .OrderBy(name => name != "master").ThenBy(name => name, StringComparer.Ordinal)
                .Select((name, i) => string.Format("({0}, '{1}')", i + 1, name.Replace("'", "''")));
            return "(SELECT column1 AS database_id, column2 COLLATE NOCASE AS name FROM (VALUES " + string.Join(", ", names) + "))";
        }
    }
}
