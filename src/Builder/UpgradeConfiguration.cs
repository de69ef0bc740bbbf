/*
 * Holds the settings that the builder's extension methods fill in and the upgrade engine reads:
 * connection factory, log, script executor, journal and script providers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DbUp.Engine;
using DbUp.Engine.Output;
using DbUp.Support.SqlServer;

namespace DbUp.Builder
{
    public class UpgradeConfiguration
    {
        private readonly List<EmbeddedScriptProvider> scriptProviders = new List<EmbeddedScriptProvider>();

        public Func<IDbConnection> ConnectionFactory { get; set; }
        public IUpgradeLog Log { get; set; }
        public SqlScriptExecutor ScriptExecutor { get; set; }
        public SqlTableJournal Journal { get; set; }

        /// <summary>
        /// A get-only property over the one list made with the object, so providers are added to it
        /// in place and the list is never replaced.
        /// </summary>
        public List<EmbeddedScriptProvider> ScriptProviders
        {
            get { return scriptProviders; }
        }
    }
}
