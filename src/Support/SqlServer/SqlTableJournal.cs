/*
 * Keeps the record of run scripts in a table: each public method reads the whole table again
 * through ReadEntries, and every query opens its own connection from the factory through Execute.
 * StoreExecutedScript adds rows, and GetExecutedScriptsAboveBuildVersion is the filter that
 * RemoveStoredScriptsFromAboveVersion and ShouldRevertToBuild build on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine;

namespace DbUp.Support.SqlServer
{
    /// <summary>
    /// Journals executed scripts with their build version in [dbo].[SchemaVersions]. The table is
    /// created when the first script is stored; until then the journal reads as empty. Versions
    /// compare as System.Version, and a null version stands for no build, below every other.
    /// </summary>
    public class SqlTableJournal
    {
        private readonly Func<IDbConnection> connectionFactory;

        public SqlTableJournal(Func<IDbConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory;
        }

        public List<string> GetExecutedScripts()
        {
            return ReadEntries().Select(entry => entry.Key).ToList();
        }

        public void StoreExecutedScript(SqlScript script, string version)
        {
            if (!TableExists())
            {
                Execute(command => command.ExecuteNonQuery(),
                        "CREATE TABLE [dbo].[SchemaVersions] (ScriptName nvarchar(255) NOT NULL, BuildVersion nvarchar(50) NOT NULL, Applied datetime NOT NULL)");
            }
            // One row is added per call, with no check for a name already stored, so storing a
            // script again adds a second row.
            Execute(command => command.ExecuteNonQuery(),
                    "INSERT INTO [dbo].[SchemaVersions] (ScriptName, BuildVersion, Applied) VALUES (@scriptName, @version, CURRENT_TIMESTAMP)",
                    "@scriptName", script.Name, "@version", version);
        }

        public List<string> GetExecutedScriptsAboveBuildVersion(string version)
        {
            // Builds compare as versions, not as text: with entries '1.2.0' and '1.10.0' and
            // version '1.9', only '1.10.0' is above, because its minor number 10 beats 9.
            return ReadEntries().Where(entry => IsAbove(entry.Value, version)).Select(entry => entry.Key).ToList();
        }

        public void RemoveStoredScriptsFromAboveVersion(string version)
        {
            // All names are read before any row is deleted. Each DELETE removes every row with
            // that name, including rows for the same script stored under a build that is not above
            // the version.
            foreach (var scriptName in GetExecutedScriptsAboveBuildVersion(version))
            {
                Execute(command => command.ExecuteNonQuery(),
                        "DELETE FROM [dbo].[SchemaVersions] WHERE ScriptName = @scriptName", "@scriptName", scriptName);
            }
        }

        public bool ShouldRevertToBuild(string version)
        {
            // With a null version, any stored script counts, so this returns true whenever the
            // journal holds a row.
            return GetExecutedScriptsAboveBuildVersion(version).Count > 0;
        }

        /// <summary>
        /// The n-th newest build in the journal: 1 the latest, 2 the one before; null when there is none.
        /// </summary>
        public string GetPreviousBuildVersion(int n)
        {
            // Distinct works on the strings, so '1.0' and '1.0.0' stay apart, and Version ranks
            // 1.0 below 1.0.0. For builds 1.0, 2.0, 2.0 and 1.5, n = 2 gives 1.5; n = 0 skips
            // nothing, like 1; a build that is not a version, such as '3', throws.
            return ReadEntries().Select(entry => entry.Value).Distinct()
                .OrderByDescending(build => new Version(build))
                .Skip(n - 1).FirstOrDefault();
        }

        private static bool IsAbove(string build, string version)
        {
            // A null version returns before any parsing; otherwise both strings must parse as
            // Version, or the constructor throws.
            return version == null || new Version(build) > new Version(version);
        }

        private bool TableExists()
        {
            return Execute(command => (int)command.ExecuteScalar(),
                           "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table",
                           "@schema", "dbo", "@table", "SchemaVersions") > 0;
        }

        private List<KeyValuePair<string, string>> ReadEntries()
        {
            var entries = new List<KeyValuePair<string, string>>();
            // Without the table no query runs, so reads do not fail on a database where nothing
            // has been stored yet.
            if (!TableExists()) return entries;
            return Execute(command =>
            {
                // The rows are copied into the list while the reader is open, because Execute
                // disposes the command and the connection once the action returns.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entries.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
                    }
                }
                return entries;
            }, "SELECT ScriptName, BuildVersion FROM [dbo].[SchemaVersions]");
        }

        private T Execute<T>(Func<IDbCommand, T> action, string sql, params string[] parameters)
        {
            return Execute(connectionFactory, action, sql, parameters);
        }

        /// <summary>
        /// Runs the action on a command for the SQL on a new open connection; the name and value
        /// pairs become its parameters.
        /// </summary>
        internal static T Execute<T>(Func<IDbConnection> connectionFactory, Func<IDbCommand, T> action, string sql, params string[] parameters)
        {
            // Parameters come as name, value, name, value; an odd count throws
            // IndexOutOfRangeException when the missing value is read.
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                for (var i = 0; i < parameters.Length; i += 2)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = parameters[i];
                    parameter.Value = parameters[i + 1];
                    command.Parameters.Add(parameter);
                }
                // The action runs while the connection is open, but its result outlives the
                // connection, so it must not return anything that still needs it, such as a
                // reader.
                return action(command);
            }
        }
    }
}
