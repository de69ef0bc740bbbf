using System;
using System.Data;

namespace DbUp.Helpers
{
    /// <summary>
    /// Runs single queries on a new connection from the factory.
    /// </summary>
    public class AdHocSqlRunner
    {
        private readonly Func<IDbConnection> connectionFactory;

        public AdHocSqlRunner(Func<IDbConnection> connectionFactory, string schema, Func<bool> variablesEnabled)
        {
            this.connectionFactory = connectionFactory;
        }

        /// <summary>
        /// The first column of the first row as the provider gives it; null when there is no row.
        /// </summary>
        public object ExecuteScalar(string query)
        {
            using (var connection = connectionFactory())
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = query;
                return command.ExecuteScalar();
            }
        }
    }
}
