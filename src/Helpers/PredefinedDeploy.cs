/*
 * Runs a full deployment from command-line arguments against the connection string found by
 * ConnectionStringHelper. It first creates the database from an embedded _Baseline.sql when the
 * database is missing. It then picks a target version from -buildversion and
 * -rollbacktopreviousbuild. An engine built over the calling assembly's undo scripts decides
 * whether to roll back; otherwise a second engine built over its regular embedded scripts upgrades
 * to the requested version. Failures surface as exceptions.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using DbUp.Engine;


namespace DbUp.Helpers
{
    public static class PredefinedDeploy
    {
        public static void Deploy(string[] args)
        {
            var version = TryGetArgument(args, "-buildversion");

            var currentVersion = new Version("1.0.0.0");
            if (string.IsNullOrWhiteSpace(version))
            {
                version = "1.0.0.0";
            }
            else
            {
                currentVersion = Version.Parse(version);
            }

            using (var database = new DatabasePrepare(ConnectionStringHelper.GetCIConnectionString()))
            {
                // GetCallingAssembly returns the assembly whose code called Deploy, so the scripts
                // and the baseline resource are read from that caller.
                var assembly = Assembly.GetCallingAssembly();

                if (!database.CheckDatabaseExit())
                {
                    string scriptText;
                    // The resource name is the assembly's simple name (the FullName text before
                    // the first comma) plus .Scripts._Baseline.sql; an assembly named Sample.Db
                    // gives Sample.Db.Scripts._Baseline.sql.
                    using (Stream stream = assembly.GetManifestResourceStream(string.Format("{0}.Scripts._Baseline.sql", assembly.FullName.Substring(0, assembly.FullName.IndexOf(',')))))
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                scriptText = reader.ReadToEnd();
                            }
                        }
                        else
                        {
                            throw new Exception("_Baseline.sql could not be loaded!");
                        }
                    }

                    // sqlcmd reads from a file, so the baseline text is written to
                    // tempBaseline.sql beside the executing assembly, overwriting any earlier
                    // copy.
                    var masterPath = string.Format("{0}\\tempBaseline.sql", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                    File.WriteAllText(masterPath, scriptText);

                    database.RunBaselineScript(masterPath, ConfigurationManager.AppSettings["DatabaseMdfPath"], ConfigurationManager.AppSettings["DatabaseLdfPath"]);

                    Console.WriteLine("Comleted creating database!");  
                }



                var rollbackEngine = DeployChanges.To
                    .SqlDatabase(ConnectionStringHelper.GetCIConnectionString())
                    .WithDownGradeScriptsEmbeddedInAssembly(assembly)
                    .LogToConsole()
                    .Build();

                var tryRevert = TryGetArgument(args, "-rollbacktopreviousbuild");
                if (!string.IsNullOrWhiteSpace(tryRevert) && tryRevert.Trim().Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    var lastInstalledVersion = rollbackEngine.GetCurrentVersion();

                    // With no recorded version, Deploy returns without either upgrading or
                    // downgrading.
                    if (lastInstalledVersion == null) return;

                    // A stored version that is not a valid Version string throws here.
                    var dbCurrentVersion = new Version(lastInstalledVersion);


                    if (dbCurrentVersion < currentVersion)
                    {
                        Console.WriteLine(
                            "No schema versions were found that matched [{0}], so no rollback is required. Last installed version was [{1}]",
                            version, lastInstalledVersion);
                        return;
                    }
                    if (dbCurrentVersion > currentVersion)
                    {
                        rollbackEngine.NewVersionNumber = version;
                    }
                    else
                    {
                        rollbackEngine.NewVersionNumber = rollbackEngine.GetPreviousVersion();
                    }
                }
                else
                {
                    // Without a rollback request the requested version is the target, and
                    // IsDownGradeRequired below decides whether the database is ahead of it.
                    rollbackEngine.NewVersionNumber = version;
                }

                // Either a downgrade or an upgrade runs, never both, and either throws when it fails.
                if (rollbackEngine.IsDownGradeRequired())
                {
                    var downResult = rollbackEngine.PerformDownUpgrade();
                    if (!downResult.Successful)
                    {
                        throw new Exception(string.Format("Execute Result: {0}", downResult.Error), downResult.Error);
                    }
                }
                else
                {
                    // A second engine is needed because the rollback engine was built over the
                    // undo scripts, not the forward ones.
                    var upgradeEngine = DeployChanges.To
                    .SqlDatabase(ConnectionStringHelper.GetCIConnectionString())
                    .WithScriptsEmbeddedInAssembly(assembly)
                    .LogToConsole()
                    .Build();

                    upgradeEngine.NewVersionNumber = version;

                    var result = upgradeEngine.PerformUpgrade();

                    if (result.Successful)
                    {
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("Completed with no errors!!!!!!!!!");
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        throw new Exception(string.Format("Execute Result: {0}", result.Error), result.Error);
                    }
                }
            }
        }

        private static string TryGetArgument(string[] args, string key)
        {
            if (args == null || args.Length == 0) return null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].ToLower() == key && args.Length > (i + 1))
                {
                    return args[i + 1];
                }
            }
            return null;
        }
    }
}
