/*
 * Runs a script file through the sqlcmd command-line tool as a child process, with the tool's path
 * taken from the sqlcmd appSettings entry. Execute builds the argument line from the server,
 * database, input file, optional login and scripting variables, and passes any password through
 * the environment. It then reads standard output and standard error asynchronously. Each stream's
 * handler echoes lines to the console and signals a wait handle at end of stream. Error lines are
 * also collected for the exception raised when sqlcmd exits with a non-zero code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;
using DbUp.Engine;

namespace DbUp.Helpers
{
    public class SqlCmdScriptRunner
    {
        private readonly Func<IDbConnection> connectionFactory;
        private readonly IScriptPreprocessor[] additionalScriptPreprocessors;
        private readonly Func<bool> variablesEnabled;
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>();


        public SqlCmdScriptRunner(Func<IDbConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory;

        }

        public void Execute(string scriptFile, string server, string database, string username, string password, string mdfPath, string ldfPath, string databaseName = null)
        {
            // Without an explicit name, the connected database is also used for the DatabaseName
            // and DefaultFilePrefix variables.
            if (databaseName == null)
            {
                databaseName = database;
            }

            var sqlCmdExe = System.Configuration.ConfigurationManager.AppSettings["sqlcmd"];

            // SQL authentication needs both values; if either is missing, no -U is passed and
            // sqlcmd uses Windows authentication.
            var useSqlLogin = !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password);

            string arguments = null;
            if (useSqlLogin)
            {
                // Example: server db01, database App, file x.sql and user deploy give -S "db01" -d
                // "App" -i "x.sql" -U "deploy" -v DatabaseName="App" DefaultFilePrefix="App"
                // __IsSqlCmdEnabled="True".
                arguments = string.Format(@"-S ""{0}"" -d ""{1}""  -i ""{2}""  -U ""{3}"" -v DatabaseName=""{4}"" DefaultFilePrefix=""{4}"" __IsSqlCmdEnabled=""True""",
                server, database, scriptFile, username, databaseName);
            }
            else
            {
                arguments = string.Format(@"-S ""{0}"" -d ""{1}""  -i ""{2}"" -v DatabaseName=""{3}"" DefaultFilePrefix=""{3}"" __IsSqlCmdEnabled=""True""",
                                          server, database, scriptFile, databaseName);
            }
            // The path variables are appended only as a pair; one blank path drops both.
            if (!string.IsNullOrWhiteSpace(mdfPath) && !string.IsNullOrWhiteSpace(ldfPath))
            {
                arguments = string.Format(@"{0} DefaultDataPath=""{1}"" DefaultLogPath=""{2}""", arguments, mdfPath, ldfPath);
            }

            Console.WriteLine("Running SQLCMD with the following details: {0}", arguments);

            // Redirecting both streams requires UseShellExecute false, and reading them
            // asynchronously keeps sqlcmd from blocking on a full pipe buffer.
            var sqlCmdStartInfo = new ProcessStartInfo
                                      {
                                          FileName = sqlCmdExe,
                                          Arguments = arguments,
                                          UseShellExecute = false,
                                          CreateNoWindow = false,
                                          RedirectStandardError = true, 
                                          RedirectStandardOutput = true,
                                      };
            if (useSqlLogin)
            {
                // sqlcmd reads the password from SQLCMDPASSWORD, so it stays out of the argument
                // line printed above.
                sqlCmdStartInfo.EnvironmentVariables["SQLCMDPASSWORD"] = password;
            }

            using (var sqlCmd = new Process())
            {
                sqlCmd.StartInfo = sqlCmdStartInfo;
                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    var errors = new System.Text.StringBuilder();
                    DataReceivedEventHandler outputHandler = null;
                    // A null line marks the end of the stream; the handle set here tells the wait
                    // below that every output line has been handled.
                    outputHandler = delegate(object sender, DataReceivedEventArgs e)
                    {
                        // ReSharper disable AccessToModifiedClosure
                        // (This is safe because of the WaitOne calls below)
                        if (e.Data == null)
                        {
                            outputWaitHandle.Set();
                        }
                        else
                        {                        
                            Console.ForegroundColor = ConsoleColor.White;
                            Console.WriteLine(e.Data);
                        }
                    };

                    DataReceivedEventHandler errorHandler = null;
                    errorHandler = delegate(object sender, DataReceivedEventArgs e)
                    {
                        if (e.Data == null)
                        {
                            errorWaitHandle.Set();
                        }
                        else
                        {
                            // Error lines are kept so the exception for a non-zero exit can
                            // include sqlcmd's own messages.
                            errors.AppendLine(e.Data);
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine(e.Data);
                        }
                    };
                    // ReSharper restore AccessToModifiedClosure

                    sqlCmd.OutputDataReceived += outputHandler;
                    sqlCmd.ErrorDataReceived += errorHandler;
                    sqlCmd.Start();

                    // Asynchronous reading may only begin after Start, and the handlers are
                    // attached before it so that no early line is missed.
                    sqlCmd.BeginOutputReadLine();
                    sqlCmd.BeginErrorReadLine();
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("Waiting for sqlcmd to exit");
                    Console.ForegroundColor = ConsoleColor.White;
                    // Each wait has a two-minute limit. If any of them times out, sqlcmd is killed
                    // and the run fails.
                    if (sqlCmd.WaitForExit(120000) &&
                        outputWaitHandle.WaitOne(120000) &&
                        errorWaitHandle.WaitOne(120000))
                    {
                        // By this point the process has exited and both streams have ended, so the
                        // collected error text is complete.
                        if (sqlCmd.ExitCode != 0)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("sqlcmd exited with errors!!!!!");
                            throw new Exception(string.Format("Failed to run script '{0}'- sqcmd exited with code '{1}': {2}",
                                                              scriptFile,
                                                              sqlCmd.ExitCode, errors));

                        }
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("sqlcmd exited no errors...");
                    }
                    else
                    {
                        // Reading stops first, so no handler signals a wait handle disposed below.
                        sqlCmd.CancelOutputRead();
                        sqlCmd.CancelErrorRead();
                        // Kill(true) ends sqlcmd together with any child processes it started.
                        sqlCmd.Kill(true);
                        throw new Exception(string.Format("Failed to run script '{0}'- sqlcmd did not finish within two minutes", scriptFile));
                    }
                    Console.ForegroundColor = ConsoleColor.White;
                }
            }
        }
    }
}
