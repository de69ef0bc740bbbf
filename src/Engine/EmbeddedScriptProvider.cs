/*
 * Turns an assembly's embedded resources into SqlScript objects: the filter picks resource names,
 * and each picked resource is read whole as text, with its resource name becoming the script name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DbUp.Engine
{
    /// <summary>
    /// Reads the assembly's embedded resources whose names pass the filter.
    /// </summary>
    public class EmbeddedScriptProvider
    {
        private readonly Assembly assembly;
        private readonly Func<string, bool> filter;

        public EmbeddedScriptProvider(Assembly assembly, Func<string, bool> filter)
        {
            this.assembly = assembly;
            this.filter = filter;
        }

        public IEnumerable<SqlScript> GetScripts(Func<IDbConnection> connectionFactory)
        {
            // ToList reads every picked resource at once and disposes each reader. No ordering is
            // applied here, so callers sort, as UpgradeEngine does by name; a filter that picks
            // nothing gives an empty list.
            return assembly.GetManifestResourceNames().Where(filter).Select(name =>
            {
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                {
                    return new SqlScript(name, reader.ReadToEnd());
                }
            }).ToList();
        }
    }
}
