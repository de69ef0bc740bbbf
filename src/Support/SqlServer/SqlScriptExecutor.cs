/*
 * Makes sure a schema exists: VerifySchema counts the schema's rows in INFORMATION_SCHEMA.SCHEMATA
 * and creates the schema when the count is zero, running each statement on its own connection
 * through SqlTableJournal.Execute.
 */
using System;
using System.Data;

namespace DbUp.Support.SqlServer
{
    public class SqlScriptExecutor
    {
        private readonly Func<IDbConnection> connectionFactory;
        private readonly string schema;

        public SqlScriptExecutor(Func<IDbConnection> connectionFactory, string schema)
        {
            this.connectionFactory = connectionFactory;
            this.schema = schema;
        }

        /// <summary>
        /// Creates the schema that the journal lives in when the database lacks it.
        /// </summary>
        public void VerifySchema()
        {
            // SQL Server returns COUNT(*) as int, which the cast expects; the schema name goes in
            // as a query parameter here.
            if (SqlTableJournal.Execute(connectionFactory, command => (int)command.ExecuteScalar(),
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @schema", "@schema", schema) == 0)
            {
                SqlTableJournal.Execute(connectionFactory, command => command.ExecuteNonQuery(), string.Format("CREATE SCHEMA [{0}]", schema));
            }
        }
    }
}
