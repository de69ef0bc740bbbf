/*
 * Logging contract for upgrades: three levels that take composite format strings and arguments,
 * plus Indent, which returns an IDisposable.
 */
using System;

namespace DbUp.Engine.Output
{
    public interface IUpgradeLog
    {
        void WriteInformation(string format, params object[] args);
        void WriteError(string format, params object[] args);
        void WriteWarning(string format, params object[] args);
        IDisposable Indent();
    }
}
