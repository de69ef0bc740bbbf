namespace DbUp.Builder
{
    /// <summary>
    /// What DeployChanges.To returns; the database extension methods hang off it.
    /// </summary>
    public class SupportedDatabases
    {
    }
}
