/*
 * Returns the first configured connection string whose name contains "ciserver" in any letter
 * case, or null when none does.
 */
using System.Configuration;

namespace DbUp.Helpers
{
    public class ConnectionStringHelper
    {
        public static string GetCIConnectionString()
        {
            for (var i = 0; i < ConfigurationManager.ConnectionStrings.Count; i++)
            {
                var name = ConfigurationManager.ConnectionStrings[i].Name;
                if (name.ToLower().Contains("ciserver"))
                {
                    return ConfigurationManager.ConnectionStrings[i].ConnectionString;
                }
            }
            return null;
        }
    }
}
