using DbUp.Builder;

namespace DbUp
{
    /// <summary>
    /// Entry point of the fluent configuration: DeployChanges.To.SqlDatabase(...)...Build().
    /// </summary>
    public static class DeployChanges
    {
        public static SupportedDatabases To
        {
            get { return new SupportedDatabases(); }
        }
    }
}
