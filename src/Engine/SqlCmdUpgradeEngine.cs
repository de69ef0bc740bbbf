/*
 * Applies pending scripts, or undo scripts for a downgrade, by joining them into one temporary
 * sqlcmd file wrapped in a single transaction and running that file through SqlCmdScriptRunner.
 * The constructor captures the connection string that both the runner and the sqlcmd arguments are
 * built from. NewVersionNumber must be set before either run: an upgrade stamps every journaled
 * script with it, and a downgrade selects and removes journal entries above it. The journal is
 * only touched after sqlcmd exits without an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using DbUp.Builder;
using DbUp.Engine.Output;
using DbUp.Helpers;

namespace DbUp.Engine
{
    public class SqlCmdUpgradeEngine : UpgradeEngine
    {
        private readonly SqlCmdScriptRunner sqlCmdRunner;
        private readonly string connectionString;
        /// <summary>
        /// Forwarded to sqlcmd as DefaultDataPath and DefaultLogPath, but only when both this and
        /// LDFDataPath are non-blank.
        /// </summary>
        public string MDFDataPath { get; set; }
        public string LDFDataPath { get; set; }
        public string NewVersionNumber { get; set; }


        public SqlCmdUpgradeEngine(UpgradeConfiguration configuration)
            : base(configuration)
        {
            // The connection is created only to read its connection string and is disposed
            // straight away; the runner's factory builds new SqlConnections from the saved string.
            using (var connection = configuration.ConnectionFactory())
            {
                connectionString = connection.ConnectionString;

                sqlCmdRunner = new SqlCmdScriptRunner(() => new SqlConnection(connectionString));
            }
        }


        public override DatabaseUpgradeResult PerformUpgrade()
        {
            // The temporary file sits beside the executing assembly and is named by the current
            // tick count, so separate runs get separate files; the finally block deletes it on
            // every path, including the early return when nothing is pending.
            var masterScriptPath = string.Format("{0}\\{1}.main.sql", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DateTime.Now.Ticks);
            var executed = new List<SqlScript>();
            try
            {
                configuration.Log.WriteInformation("Beginning database upgrade");

                var scriptsToExecute = GetScriptsToExecute();

                if (scriptsToExecute.Count == 0)
                {
                    configuration.Log.WriteInformation("No new scripts need to be executed - completing.");
                    return new DatabaseUpgradeResult(executed, true, null);
                }

                // The schema is verified only when there is work to do, and before anything is
                // written or run.
                configuration.ScriptExecutor.VerifySchema();

                //Write all the files out
                using (
                    var fs = File.Create(masterScriptPath)
                    )
                {

                    using (var tw = new StreamWriter(fs))
                    {
                        // :On Error Exit makes sqlcmd stop at the first failing batch and exit
                        // with a non-zero code, which the runner turns into an exception;
                        // XACT_ABORT ON makes a runtime error doom the open transaction, so no
                        // script's changes are kept.
                        tw.WriteLine(
                            @":On Error Exit
                                            SET XACT_ABORT ON
                                            GO
                                            BEGIN TRANSACTION
                                            ");
                        // Scripts are appended in the order GetScriptsToExecute returned them, all
                        // inside the one transaction opened above.
                        foreach (var script in scriptsToExecute)
                        {
                            tw.WriteLine(script.Contents);
                        }
                        // XACT_STATE() is 1 when the transaction can commit and -1 when it is
                        // doomed; at 0 no transaction is open and neither branch runs.
                        tw.WriteLine(
                            @"if Xact_State()=1 
BEGIN
Print 'Committing Tranaction...'
COMMIT TRAN
END
ELSE IF Xact_State()=-1 
BEGIN
PRINT 'Rolling Back Transaction...'
ROLLBACK TRAN
END");
                        tw.Flush();
                    }
                    var sqlConnectionBuilder = new SqlConnectionStringBuilder(connectionString);
                    // The runner passes -U and the password only when both UserID and Password are
                    // non-empty; otherwise sqlcmd connects with Windows authentication.
                    sqlCmdRunner.Execute(masterScriptPath, sqlConnectionBuilder.DataSource, sqlConnectionBuilder.InitialCatalog, sqlConnectionBuilder.UserID, sqlConnectionBuilder.Password, MDFDataPath, LDFDataPath);
                }
                // Journaling happens only after Execute returned without throwing; executed grows
                // one entry per stored script, so if StoreExecutedScript throws partway the
                // failure result lists just the scripts already stored.
                foreach (var script in scriptsToExecute)
                {
                    configuration.Journal.StoreExecutedScript(script, NewVersionNumber);
                    executed.Add(script);
                }

                configuration.Log.WriteInformation("Upgrade successful");
                return new DatabaseUpgradeResult(executed, true, null);
            }
            catch (Exception ex)
            {
                // Any failure, including a sqlcmd error, becomes an unsuccessful result carrying
                // the exception instead of propagating.
                configuration.Log.WriteError("Upgrade failed due to an unexpected exception:\r\n{0}", ex.ToString());
                return new DatabaseUpgradeResult(executed, false, ex);
            }
            finally
            {
                File.Delete(masterScriptPath);
            }
        }

        public override DatabaseUpgradeResult PerformDownUpgrade()
        {
            var masterScriptPath = string.Format("{0}\\{1}.downgrademain.sql", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DateTime.Now.Ticks);
            var executed = new List<SqlScript>();


            try
            {
                configuration.Log.WriteInformation("Beginning database upgrade");

                // Undo scripts come from journal entries above NewVersionNumber.
                var scriptsToExecute = GetDownGradeScriptsToExecute();

                if (scriptsToExecute.Count == 0)
                {
                    configuration.Log.WriteInformation("No downgrade scripts need to be executed - completing.");
                    return new DatabaseUpgradeResult(executed, true, null);
                }

                //Write all the files out
                using (
                    var fs = File.Create(masterScriptPath)
                    )
                {

                    using (var tw = new StreamWriter(fs))
                    {
                        // This is the same transaction wrapper as the upgrade uses, so one failing
                        // undo script rolls back every undo in the batch.
                        tw.WriteLine(
                            @":On Error Exit
                                            SET XACT_ABORT ON
                                            GO
                                            BEGIN TRANSACTION
                                            ");
                        foreach (var script in scriptsToExecute)
                        {
                            tw.WriteLine(script.Contents);
                        }
                        tw.WriteLine(
                            @"if Xact_State()=1 
BEGIN
Print 'Committing Tranaction...'
COMMIT TRAN
END
ELSE IF Xact_State()=-1 
BEGIN
PRINT 'Rolling Back Transaction...'
ROLLBACK TRAN
END");
                        tw.Flush();
                    }
                    var sqlConnectionBuilder = new SqlConnectionStringBuilder(connectionString);
                    sqlCmdRunner.Execute(masterScriptPath, sqlConnectionBuilder.DataSource, sqlConnectionBuilder.InitialCatalog, sqlConnectionBuilder.UserID, sqlConnectionBuilder.Password, MDFDataPath, LDFDataPath);
                }

                // Journal entries above NewVersionNumber are dropped only after sqlcmd succeeded;
                // executed is never filled in this method, so the returned script list is empty.
                configuration.Journal.RemoveStoredScriptsFromAboveVersion(NewVersionNumber);

                configuration.Log.WriteInformation("Downgrade successful");
                return new DatabaseUpgradeResult(executed, true, null);
            }
            catch (Exception ex)
            {
                configuration.Log.WriteError("Upgrade failed due to an unexpected exception:\r\n{0}", ex.ToString());
                return new DatabaseUpgradeResult(executed, false, ex);
            }
            finally
            {
                File.Delete(masterScriptPath);
            }
        }

        public List<SqlScript> GetDownGradeScriptsToExecute()
        {
            var allScripts = configuration.ScriptProviders.SelectMany(scriptProvider => scriptProvider.GetScripts(configuration.ConnectionFactory));

            //the scripts where the ver # is above the NewVersionNumber...these are the ones that need to be rolled back
            var executedScripts = configuration.Journal.GetExecutedScriptsAboveBuildVersion(NewVersionNumber);

            // Each journaled name is cut at its first ".sql" and given an _Undo.sql suffix, then
            // compared case-insensitively. For example, Scripts.0005_AddTable.sql matches
            // scripts.0005_addtable_undo.sql. A journaled name without ".sql" makes IndexOf return
            // -1, and Remove then throws. Descending name order puts 0005's undo before 0003's.
            return allScripts.Where(s => executedScripts.Any(y => string.Format("{0}_Undo.sql", y.Remove(y.IndexOf(".sql"))).Equals(s.Name, StringComparison.InvariantCultureIgnoreCase)))
                .OrderByDescending(x => x.Name)//the scripts need to be ran backwards
                .ToList();
        }

        public bool IsDownGradeRequired()
        {
            // The decision is left to the journal, with NewVersionNumber as the target.
            return configuration.Journal.ShouldRevertToBuild(NewVersionNumber);
        }

        public string GetCurrentVersion()
        {
            // Asks the journal for entry 1. PredefinedDeploy treats this as the last installed
            // version, and entry 2 below as the version before it.
            return configuration.Journal.GetPreviousBuildVersion(1);
        }

        public string GetPreviousVersion()
        {
            return configuration.Journal.GetPreviousBuildVersion(2);
        }

    }
}
