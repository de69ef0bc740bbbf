using System.Data.SqlClient;
using System.Linq;
using DbUp;
using DbUp.Builder;
using DbUp.Engine;
using DbUp.Support.SqlServer;
using Xunit;

namespace Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Resource names carry this namespace prefix; Names strips it so the assertions list bare
        /// file names.
        /// </summary>
        private const string Prefix = "Example.Scripts.";
        private static readonly System.Reflection.Assembly Scripts = typeof(Example.Program).Assembly;

        private static string[] Names(UpgradeEngineBuilder builder)
        {
            // Scripts from every provider are flattened and sorted by name, so the result does not
            // depend on provider order.
            return builder.Configuration.ScriptProviders.SelectMany(provider => provider.GetScripts(null)).Select(script => script.Name.Replace(Prefix, "")).OrderBy(name => name).ToArray();
        }

        [Fact]
        public void UpgradesAndRollsBackThroughTheBuiltEngines()
        {
            var connectionString = Server.CreateDatabase("Engine");
            var upgrade = DeployChanges.To.SqlDatabase(connectionString).WithScriptsEmbeddedInAssembly(Scripts).LogToConsole().Build();
            upgrade.NewVersionNumber = "2.0.0.0";
            Assert.True(upgrade.PerformUpgrade().Successful);

            var downgrade = DeployChanges.To.SqlDatabase(connectionString).WithDownGradeScriptsEmbeddedInAssembly(Scripts).LogToConsole().Build();
            Assert.Equal("2.0.0.0", downgrade.GetCurrentVersion());
            downgrade.NewVersionNumber = downgrade.GetPreviousVersion();
            Assert.True(downgrade.IsDownGradeRequired());
            Assert.Equal(new[] { Prefix + "0002_CreateOrders_Undo.sql", Prefix + "0001_CreateCustomers_Undo.sql" },
                         downgrade.GetDownGradeScriptsToExecute().Select(script => script.Name));
            Assert.True(downgrade.PerformDownUpgrade().Successful);
            Assert.Equal(0, Server.Count("Engine", "INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME IN ('Customers', 'Orders')"));
            Assert.Equal(0, Server.Count("Engine", "SchemaVersions"));
        }

        [Fact]
        public void UpgradesTakeAllButUndoAndBaselineScriptsAndDowngradesOnlyUndoScripts()
        {
            // The builders get an empty connection string because only their script providers are
            // read here.
            Assert.Equal(new[] { "0001_CreateCustomers.sql", "0002_CreateOrders.sql" },
                         Names(DeployChanges.To.SqlDatabase("").WithScriptsEmbeddedInAssembly(Scripts)));
            Assert.Equal(new[] { "0001_CreateCustomers_Undo.sql", "0002_CreateOrders_Undo.sql" },
                         Names(DeployChanges.To.SqlDatabase("").WithDownGradeScriptsEmbeddedInAssembly(Scripts)));
        }

        [Fact]
        public void TheJournalComparesBuildsAsVersionsAndANullBuildIsBelowAll()
        {
            var connectionString = Server.CreateDatabase("Journal");
            var journal = new SqlTableJournal(() => new SqlConnection(connectionString));
            // An empty journal has no previous build.
            Assert.Null(journal.GetPreviousBuildVersion(1));
            journal.StoreExecutedScript(new SqlScript("a.sql", ""), "1.0.0.9");
            journal.StoreExecutedScript(new SqlScript("b.sql", ""), "1.0.0.10");
            journal.StoreExecutedScript(new SqlScript("c.sql", ""), "1.0.0.10");
            Assert.Equal("1.0.0.10", journal.GetPreviousBuildVersion(1));
            Assert.Equal("1.0.0.9", journal.GetPreviousBuildVersion(2));
            Assert.Null(journal.GetPreviousBuildVersion(3));
            Assert.False(journal.ShouldRevertToBuild("1.0.0.10"));
            // A null build counts every journaled script, here 3.
            Assert.Equal(3, journal.GetExecutedScriptsAboveBuildVersion(null).Count);
            journal.RemoveStoredScriptsFromAboveVersion("1.0.0.9");
            Assert.Equal(new[] { "a.sql" }, journal.GetExecutedScripts());
        }
    }
}
