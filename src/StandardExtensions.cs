using System;
using System.Reflection;
using DbUp.Builder;
using DbUp.Engine;
using DbUp.Engine.Output;

namespace DbUp
{
    public static class StandardExtensions
    {
        /// <summary>
        /// The upgrade scripts: every embedded ".sql" resource but the "_Undo.sql" scripts and the
        /// "_Baseline.sql" script, which Deploy runs itself when it creates the database.
        /// </summary>
        public static UpgradeEngineBuilder WithScriptsEmbeddedInAssembly(this UpgradeEngineBuilder builder, Assembly assembly)
        {
            builder.Configuration.ScriptProviders.Add(new EmbeddedScriptProvider(assembly,
                name => name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
                        && !name.EndsWith("_Undo.sql", StringComparison.OrdinalIgnoreCase)
                        && !name.EndsWith("_Baseline.sql", StringComparison.OrdinalIgnoreCase)));
            return builder;
        }

        /// <summary>
        /// Only the "_Undo.sql" scripts, which roll back the scripts of the same name.
        /// </summary>
        public static UpgradeEngineBuilder WithDownGradeScriptsEmbeddedInAssembly(this UpgradeEngineBuilder builder, Assembly assembly)
        {
            builder.Configuration.ScriptProviders.Add(new EmbeddedScriptProvider(assembly,
                name => name.EndsWith("_Undo.sql", StringComparison.OrdinalIgnoreCase)));
            return builder;
        }

        public static UpgradeEngineBuilder LogToConsole(this UpgradeEngineBuilder builder)
        {
            builder.Configuration.Log = new ConsoleUpgradeLog();
            return builder;
        }
    }
}
