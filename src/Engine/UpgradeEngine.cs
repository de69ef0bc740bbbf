/*
 * Base for upgrade engines: it keeps the configuration for subclasses, which implement
 * PerformUpgrade and PerformDownUpgrade, and gives them the scripts still to run.
 */
using System.Collections.Generic;
using System.Linq;
using DbUp.Builder;

namespace DbUp.Engine
{
    public abstract class UpgradeEngine
    {
        protected readonly UpgradeConfiguration configuration;

        protected UpgradeEngine(UpgradeConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public abstract DatabaseUpgradeResult PerformUpgrade();

        public abstract DatabaseUpgradeResult PerformDownUpgrade();

        /// <summary>
        /// The scripts of all providers whose names the journal does not hold yet, in name order.
        /// </summary>
        protected List<SqlScript> GetScriptsToExecute()
        {
            // The journal is read once, before any provider is asked, so Journal must be set
            // first; an empty journal lets every script through.
            var executedScripts = configuration.Journal.GetExecutedScripts();
            // Names must match the journal exactly and sort ordinally, so 'Script10.sql' comes
            // before 'Script2.sql' and upper case comes before lower case; a name given by two
            // providers appears twice.
            return configuration.ScriptProviders
                .SelectMany(scriptProvider => scriptProvider.GetScripts(configuration.ConnectionFactory))
                .Where(s => !executedScripts.Contains(s.Name))
                .OrderBy(s => s.Name, System.StringComparer.Ordinal)
                .ToList();
        }
    }
}
