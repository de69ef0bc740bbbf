/*
 * Carries the outcome of an upgrade: the scripts involved, whether it succeeded, and the exception
 * if one occurred, all set once by the constructor.
 */
using System;
using System.Collections.Generic;

namespace DbUp.Engine
{
    public class DatabaseUpgradeResult
    {
        public DatabaseUpgradeResult(IEnumerable<SqlScript> scripts, bool successful, Exception error)
        {
            Scripts = scripts;
            Successful = successful;
            Error = error;
        }

        public IEnumerable<SqlScript> Scripts { get; private set; }
        public bool Successful { get; private set; }
        public Exception Error { get; private set; }
    }
}
