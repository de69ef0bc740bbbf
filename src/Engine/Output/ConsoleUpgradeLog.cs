/*
 * Sends every log level to standard output through the same Console.WriteLine call, so errors and
 * warnings look like information, and Indent leaves the output unchanged.
 */
using System;
using DbUp.Helpers;

namespace DbUp.Engine.Output
{
    public class ConsoleUpgradeLog : IUpgradeLog
    {
        public void WriteInformation(string format, params object[] args)
        {
            // The text goes through composite formatting even without arguments, so a literal
            // brace in a message must be doubled, as '{{', or the call throws FormatException.
            Console.WriteLine(format, args);
        }

        public void WriteError(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public void WriteWarning(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public IDisposable Indent()
        {
            return new DatabasePrepare.TraceLog.NoOpDisposable();
        }
    }
}
