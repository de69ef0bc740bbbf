// Stand-in for the sqlcmd program, for machines that lack it. It takes only the arguments that
// SqlCmdScriptRunner passes: -S server -d database -i file [-U user, password in SQLCMDPASSWORD]
// -v Name="value" ...; replaces each $(Name) in the file, splits it into batches at lines that
// hold only GO, and sends each batch through System.Data.SqlClient. ":On Error Exit" stops at the
// first failing batch; without it the next batch runs. Exits 1 when a batch failed, else 0.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace SqlCmdStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "-v")
                {
                    for (; i + 1 < args.Length && !args[i + 1].StartsWith("-"); i++)
                    {
                        var pair = args[i + 1].Split('=', 2);
                        variables[pair[0]] = pair[1];
                    }
                }
                else
                {
                    options[args[i]] = args[++i];
                }
            }
            var connection = new SqlConnectionStringBuilder { DataSource = options["-S"], InitialCatalog = options["-d"] };
            if (options.ContainsKey("-U"))
            {
                connection.UserID = options["-U"];
                connection.Password = Environment.GetEnvironmentVariable("SQLCMDPASSWORD");
            }
            var text = Regex.Replace(File.ReadAllText(options["-i"]), @"\$\((\w+)\)", match => variables[match.Groups[1].Value]);
            var script = Regex.Replace(text, @"^\s*:On Error Exit\s*$", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var exitOnError = script != text;
            var exitCode = 0;
            using (var sql = new SqlConnection(connection.ConnectionString))
            {
                sql.InfoMessage += (sender, e) => Console.WriteLine(e.Message);
                sql.Open();
                foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                {
                    if (batch.Trim().Length == 0) continue;
                    try
                    {
                        using (var command = new SqlCommand(batch, sql) { CommandTimeout = 0 })
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    catch (SqlException ex)
                    {
                        Console.Error.WriteLine("Msg {0}, Level {1}: {2}", ex.Number, ex.Class, ex.Message);
                        exitCode = 1;
                        if (exitOnError) break;
                    }
                }
            }
            return exitCode;
        }
    }
}
