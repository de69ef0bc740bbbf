using System;
using System.Data.SqlClient;
using System.IO;
using DbUp.Helpers;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        private static string Script(string text)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void PreparesTheDatabaseFromMaster()
        {
            // Configure points at a database the server does not have yet, so the existence check
            // starts out false.
            var database = new DatabasePrepare(Server.Configure("Prepared"));
            Assert.False(database.CheckDatabaseExit());
            // $(DatabaseName) becomes the configured database, and the GO lines split the text
            // into batches.
            database.RunBaselineScript(Script("CREATE DATABASE [$(DatabaseName)]\nGO\nUSE [$(DatabaseName)]\nGO\nCREATE TABLE Items (Id int);\nINSERT INTO Items VALUES (7);"));
            Assert.True(database.CheckDatabaseExit());
            Assert.Equal(7, database.AdHoc.ExecuteScalar("SELECT Id FROM Items"));
            database.RunTearDownScipt(Script("DROP DATABASE [Prepared]"));
            Assert.False(database.CheckDatabaseExit());
        }

        [Fact]
        public void RunsAScriptThroughSqlcmdWithItsVariablesAndThrowsOnItsErrors()
        {
            var server = new SqlConnectionStringBuilder(Server.Configure("Runner")).DataSource;
            var runner = new SqlCmdScriptRunner(null);
            var output = Server.Output(() => runner.Execute(
                Script(":On Error Exit\nCREATE DATABASE [$(DatabaseName)]\nGO\nUSE [$(DatabaseName)]\nGO\nCREATE TABLE Paths (Value nvarchar(100));\nINSERT INTO Paths VALUES ('$(DefaultDataPath)');\nPRINT 'Created $(DatabaseName)'"),
                server, "master", "deploy", "secret", "/data", "/log", "Runner"));
            Assert.Contains("Created Runner", output);
            Assert.Contains("-U \"deploy\"", output);
            Assert.DoesNotContain("secret", output);
            // $(DefaultDataPath) took the value of the data path argument.
            Assert.Equal("/data", Server.Query("Runner", "SELECT Value FROM Paths"));
            var error = Assert.Throws<Exception>(() => runner.Execute(Script("SELECT * FROM Missing"), server, "Runner", null, null, null, null));
            Assert.Contains("no such table: Missing", error.Message);
            var hanging = Script("#!/bin/sh\nsleep 300");
            File.SetUnixFileMode(hanging, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Server.Configure("Runner", sqlcmd: hanging);
            error = Assert.Throws<Exception>(() => runner.Execute(Script(""), server, "Runner", null, null, null, null));
            Assert.Contains("did not finish", error.Message);
            Server.Configure("Runner");
        }

        [Fact]
        public void PicksTheConnectionStringNamedCiServerInAnyCaseElseNone()
        {
            Server.Configure("Picked");
            Assert.Equal(Server.ConnectionString("Picked"), ConnectionStringHelper.GetCIConnectionString());
            // Configure always writes a Reporting connection first, so the one picked must be
            // found by name: "Build-CIServer" matches, "Build" leaves none.
            Server.Configure("Picked", "Build");
            Assert.Null(ConnectionStringHelper.GetCIConnectionString());
        }
    }
}
