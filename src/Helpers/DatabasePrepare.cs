/*
 * Prepares a target SQL Server database before upgrades. It checks through the master database
 * whether the database named in a connection string exists, and it runs baseline or teardown
 * scripts with sqlcmd against master. The constructor derives all runners from one connection
 * string, keeping the target's name and pointing a shared builder at master. TraceLog adapts the
 * upgrade log interface to System.Diagnostics.Trace.
 */
using System;
using System.Data.SqlClient;

namespace DbUp.Helpers
{
    public class DatabasePrepare : IDisposable
    {
        private readonly string connectionString;
        private readonly AdHocSqlRunner database;
        private readonly string databaseName;
        private readonly AdHocSqlRunner master;
        private readonly SqlCmdScriptRunner masterSqlCmd;
        private SqlConnectionStringBuilder sqlConnectionBuilder;

        public DatabasePrepare(string connectionString)
        {
            this.connectionString = connectionString;
            database = new AdHocSqlRunner(() => new SqlConnection(connectionString), "dbo", () => true);
            sqlConnectionBuilder = new SqlConnectionStringBuilder(connectionString);
            // The target name must be read here, before the next line rewrites InitialCatalog to
            // master on the same builder.
            databaseName = sqlConnectionBuilder.InitialCatalog;

            sqlConnectionBuilder.InitialCatalog = "master";
            // These factories read sqlConnectionBuilder each time they run, so both master runners
            // follow any later change to it.
            master = new AdHocSqlRunner(() => new SqlConnection(sqlConnectionBuilder.ToString()),
                                        "dbo", () => true);

            masterSqlCmd = new SqlCmdScriptRunner(() => new SqlConnection(sqlConnectionBuilder.ToString()));
        }

        public string ConnectionString
        {
            get { return connectionString;}
        }

        public AdHocSqlRunner AdHoc
        {
            get { return database; }
        }

        public bool CheckDatabaseExit()
        {
            try
            {
                // Single quotes are doubled, so a name such as O'Brien becomes the literal
                // 'O''Brien'. When no row matches, the scalar is null and the method returns
                // false.
                var checkResult =
                    (int?) master.ExecuteScalar("SELECT database_id FROM sys.databases Where Name = '" + databaseName.Replace("'", "''") + "'");
                return checkResult.HasValue;
            }
            catch
            {
                throw;
            }
        }

        public void RunBaselineScript(string baselineScriptPath, string mdfPath = null, string ldfPath = null)
        {
            // sqlcmd connects to master while the target name is passed as the DatabaseName
            // variable, so the script can create that database. Credentials are sent only when
            // both user and password are set; otherwise Windows authentication is used.
            if (!string.IsNullOrEmpty(sqlConnectionBuilder.UserID) && !string.IsNullOrEmpty(sqlConnectionBuilder.Password))
                masterSqlCmd.Execute(baselineScriptPath, sqlConnectionBuilder.DataSource, "master", sqlConnectionBuilder.UserID,
                                     sqlConnectionBuilder.Password, mdfPath, ldfPath, databaseName);
            else
                masterSqlCmd.Execute(baselineScriptPath, sqlConnectionBuilder.DataSource, "master", null, null, mdfPath, ldfPath, databaseName);
        }


        public void RunTearDownScipt(string tearDownScript)
        {
            // Teardown also runs against master with no file paths and a null DatabaseName, so the
            // runner falls back to "master" for the DatabaseName and DefaultFilePrefix variables.
            if (!string.IsNullOrEmpty(sqlConnectionBuilder.UserID) && !string.IsNullOrEmpty(sqlConnectionBuilder.Password))
                masterSqlCmd.Execute(tearDownScript, sqlConnectionBuilder.DataSource, "master",
                                     sqlConnectionBuilder.UserID,
                                     sqlConnectionBuilder.Password, null, null, null);
            else
                masterSqlCmd.Execute(tearDownScript, sqlConnectionBuilder.DataSource, "master", null, null, null, null, null);
        }

        #region Nested Type: TraceLog

        /// <summary>
        /// Sends each log message to the matching System.Diagnostics.Trace level, passing the
        /// format and arguments through unchanged.
        /// </summary>
        internal class TraceLog : DbUp.Engine.Output.IUpgradeLog
        {
            #region Nested Type: NoOpDisposable

            public class NoOpDisposable : IDisposable
            {
                #region IDisposable Members

                public void Dispose()
                {
                }

                #endregion
            }

            #endregion

            #region IUpgradeLog Members

            public void WriteInformation(string format, params object[] args)
            {
                System.Diagnostics.Trace.TraceInformation(format, args);
            }

            public void WriteError(string format, params object[] args)
            {
                System.Diagnostics.Trace.TraceError(format, args);
            }

            public void WriteWarning(string format, params object[] args)
            {
                System.Diagnostics.Trace.TraceWarning(format, args);
            }

            /// <summary>
            /// Indentation has no effect, because the returned object's Dispose does nothing.
            /// </summary>
            public IDisposable Indent()
            {
                return new NoOpDisposable();
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Disposal has no effect.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
