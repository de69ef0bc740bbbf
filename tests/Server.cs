using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DbUp.Helpers;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once a run, on a free port and a new data folder, and writes
    /// the configuration that the library reads: a connection string whose name contains
    /// "ciserver" and the path of the sqlcmd stand-in.
    /// </summary>
    public static class Server
    {
        private static readonly string ConfigFile = Path.GetTempFileName();
        private static readonly int Port;

        static Server()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The thread gets the port as a local: it must not wait on this constructor.
            var args = new[] { port.ToString(), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
            new Thread(() => SqlServerStandIn.Program.Main(args)) { IsBackground = true }.Start();
            Port = port;
            while (true)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", ConfigFile);
            Configure("master");
        }

        public static string ConnectionString(string database)
        {
            return string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=deploy;Password=deploy", Port, database);
        }

        /// <summary>
        /// A configuration whose second connection string, named as given, points at the database,
        /// and whose sqlcmd is the stand-in, or the program given.
        /// </summary>
        public static string Configure(string database, string name = "Build-CIServer", string sqlcmd = "sqlcmd")
        {
            File.WriteAllText(ConfigFile, string.Format(
                @"<configuration><connectionStrings><add name=""Reporting"" connectionString=""{0}"" /><add name=""{1}"" connectionString=""{2}"" /></connectionStrings>
<appSettings><add key=""sqlcmd"" value=""{3}"" /></appSettings></configuration>",
                ConnectionString("Reporting"), name, ConnectionString(database), Path.Combine(AppContext.BaseDirectory, sqlcmd)));
            ConfigurationManager.RefreshSection("connectionStrings");
            ConfigurationManager.RefreshSection("appSettings");
            return ConnectionString(database);
        }

        public static string CreateDatabase(string name)
        {
            new AdHocSqlRunner(() => new SqlConnection(ConnectionString("master")), "dbo", () => true).ExecuteScalar("CREATE DATABASE " + name);
            return ConnectionString(name);
        }

        public static object Query(string database, string sql)
        {
            return new DatabasePrepare(ConnectionString(database)).AdHoc.ExecuteScalar(sql);
        }

        public static int Count(string database, string from)
        {
            return (int)Query(database, "SELECT COUNT(*) FROM " + from);
        }

        public static string Output(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }
    }
}
