using System;
using System.Data;
using System.Data.SqlClient;
using DbUp.Builder;
using DbUp.Support.SqlServer;

namespace DbUp
{
    public static class SqlServerExtensions
    {
        /// <summary>
        /// Every connection comes new from the connection string; the journal and the schema
        /// check use the "dbo" schema.
        /// </summary>
        public static UpgradeEngineBuilder SqlDatabase(this SupportedDatabases supported, string connectionString)
        {
            Func<IDbConnection> connectionFactory = () => new SqlConnection(connectionString);
            var builder = new UpgradeEngineBuilder();
            builder.Configuration.ConnectionFactory = connectionFactory;
            builder.Configuration.ScriptExecutor = new SqlScriptExecutor(connectionFactory, "dbo");
            builder.Configuration.Journal = new SqlTableJournal(connectionFactory);
            return builder;
        }
    }
}
