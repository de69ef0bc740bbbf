/*
 * Hands the command-line arguments unchanged to PredefinedDeploy.Deploy and does nothing else.
 */
using DbUp.Helpers;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            PredefinedDeploy.Deploy(args);
        }
    }
}
