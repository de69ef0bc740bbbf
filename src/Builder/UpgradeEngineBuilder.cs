using DbUp.Engine;

namespace DbUp.Builder
{
    /// <summary>
    /// Collects the configuration that the extension methods set and builds the engine from it.
    /// </summary>
    public class UpgradeEngineBuilder
    {
        private readonly UpgradeConfiguration configuration = new UpgradeConfiguration();

        public UpgradeConfiguration Configuration
        {
            get { return configuration; }
        }

        public SqlCmdUpgradeEngine Build()
        {
            return new SqlCmdUpgradeEngine(configuration);
        }
    }
}
