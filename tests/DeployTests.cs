/*
 * Drives the example program's Main with its own command line and reads the result back as console
 * text, SchemaVersions journal rows and INFORMATION_SCHEMA table counts. Every test deploys to a
 * database name no other test uses, so journal rows from one test never show up in another. Within
 * a test the steps run in order, and each step starts from the state the previous one left.
 */
using System;
using DbUp.Helpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Deploy as the example program runs it: its Main, its command line and embedded scripts.
    /// </summary>
    public class DeployTests
    {
        /// <summary>
        /// Counts which of Customers and Orders exist: 2 after a full upgrade, 1 when only 0001 is
        /// applied, 0 when both are undone.
        /// </summary>
        private const string Tables = "INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME IN ('Customers', 'Orders')";

        private static string Deploy(string database, params string[] args)
        {
            // Configure has to run before Main, because Main finds its connection string through
            // the configuration this call rewrites.
            Server.Configure(database);
            return Server.Output(() => Example.Program.Main(args));
        }

        [Fact]
        public void CreatesAMissingDatabaseFromTheBaselineThenUpgradesItAsBuild1000()
        {
            // With no arguments the missing database is created first, and both upgrade scripts
            // are then journaled under the build 1.0.0.0.
            Assert.Contains("Comleted creating database!", Deploy("Created"));
            Assert.Equal(1, Server.Count("Created", "Orders WHERE CustomerId IN (SELECT Id FROM Customers)"));
            Assert.Equal(2, Server.Count("Created", "SchemaVersions WHERE BuildVersion = '1.0.0.0'"));
        }

        [Fact]
        public void StopsBeforeAnyDatabaseWorkOnABadBuildVersionOrWithoutBaseline()
        {
            // "1.x" does not parse as a version, so Main throws before it opens any connection,
            // and the Stopped database is still absent when checked below.
            Assert.ThrowsAny<FormatException>(() => Deploy("Stopped", "-buildversion", "1.x"));
            // Called from this assembly, which embeds no scripts.
            var error = Assert.Throws<Exception>(() => PredefinedDeploy.Deploy(new string[0]));
            Assert.Equal("_Baseline.sql could not be loaded!", error.Message);
            Assert.False(new DatabasePrepare(Server.ConnectionString("Stopped")).CheckDatabaseExit());
        }

        [Fact]
        public void JournalsThePendingScriptsWithTheBuildThenFindsNothingPending()
        {
            Deploy("Upgraded", "-buildversion", "1.0.0.3");
            Assert.Equal(2, Server.Count("Upgraded", "SchemaVersions WHERE BuildVersion = '1.0.0.3'"));
            Assert.Contains("No new scripts need to be executed", Deploy("Upgraded", "-buildversion", "1.0.0.4"));
            Assert.Equal(2, Server.Count("Upgraded", "SchemaVersions"));
        }

        [Fact]
        public void AFailingScriptKeepsNothingOfTheBatchAndDeployThrowsTheSqlError()
        {
            // A pre-made Orders table makes 0002 fail; neither Customers from 0001 nor the journal
            // table is left afterwards.
            Server.CreateDatabase("Failing");
            Server.Query("Failing", "CREATE TABLE Orders (Id int)");
            var error = Assert.Throws<Exception>(() => Deploy("Failing"));
            Assert.StartsWith("Execute Result: ", error.Message);
            Assert.Contains("Orders already exists", error.Message);
            Assert.Equal(0, Server.Count("Failing", "INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME IN ('Customers', 'SchemaVersions')"));
        }

        [Fact]
        public void RollsBackToTheBuildBeforeTheLatestOrToTheGivenLaterOne()
        {
            Deploy("RolledBack", "-buildversion", "1.0.0.1");
            // As if 0002 had come with the next build.
            Server.Query("RolledBack", "DROP TABLE Orders; DELETE FROM SchemaVersions WHERE ScriptName LIKE '%0002%';");
            foreach (var target in new[] { "1.0.0.2", "1.0.0.1" })
            {
                Deploy("RolledBack", "-buildversion", "1.0.0.2");
                Assert.Equal(1, Server.Count("RolledBack", "SchemaVersions WHERE BuildVersion = '1.0.0.2'"));
                Deploy("RolledBack", "-buildversion", target, "-rollbacktopreviousbuild", "true");
                Assert.Equal(1, Server.Count("RolledBack", Tables));
                Assert.Equal(1, Server.Count("RolledBack", "SchemaVersions WHERE BuildVersion = '1.0.0.1'"));
                Assert.Equal(1, Server.Count("RolledBack", "SchemaVersions"));
            }
        }

        [Fact]
        public void AnOlderBuildUndoesAllAboveItNewestFirstWhileALaterOrNoneChangesNothing()
        {
            Deploy("Older", "-buildversion", "1.0.0.3");
            Assert.Contains("No schema versions were found that matched [1.0.0.4]", Deploy("Older", "-buildversion", "1.0.0.4", "-rollbacktopreviousbuild", "true"));
            Assert.Equal(2, Server.Count("Older", Tables));
            // 0002's undo fails without Orders: the rollback throws and keeps the rest.
            Server.Query("Older", "DROP TABLE Orders");
            Assert.StartsWith("Execute Result: ", Assert.Throws<Exception>(() => Deploy("Older", "-buildversion", "1.0.0.2")).Message);
            Assert.Equal(1, Server.Count("Older", Tables));
            Assert.Equal(2, Server.Count("Older", "SchemaVersions"));
            Server.Query("Older", "CREATE TABLE Orders (Id int, CustomerId int)");
            // 0002's undo reads Customers, which 0001's undo drops.
            Deploy("Older", "-buildversion", "1.0.0.2");
            Assert.Equal(0, Server.Count("Older", Tables));
            Assert.Equal(0, Server.Count("Older", "SchemaVersions"));
            // Rollback with no build against an empty journal carries no assertion; it only has to
            // return without throwing.
            Deploy("Older", "-rollbacktopreviousbuild", "true");
        }
    }
}
