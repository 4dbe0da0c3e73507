/*
 * Builds an IOmpSelection. A non-empty override name yields the nested Override, which is always
 * online, carries no message and loads that assembly without any check. Otherwise OmpSelection
 * decides from the platform file. AvailableOmpVersions supplies a table mapping minimum server
 * versions to Omp assembly names, which can be passed to Create.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System;
    using System.Collections.Generic;

    public class OmpSelectionFactory
    {
        public IOmpSelection Create(string temPlatformFile, string mapsCompatibleWith, Version mapsVersion, IDictionary<Version, string> availableOmpVersions, string ompAssemblyOverride)
        {
            // Null and empty both count as no override, so the platform-file checks run.
            if (string.IsNullOrEmpty(ompAssemblyOverride))
            {
                return new OmpSelection(temPlatformFile, mapsCompatibleWith, mapsVersion, availableOmpVersions);
            }

            return new Override(ompAssemblyOverride);
        }

        /// <summary>
        /// Keys are minimum server versions. Declaration order does not matter because OmpSelection
        /// re-sorts, so a new entry can go anywhere; for example, server 6.14.2 resolves to the
        /// Tem6140 assembly.
        /// </summary>
        public IDictionary<Version, string> AvailableOmpVersions { get; } = new Dictionary<Version, string>
                                                                               {
                                                                                   { new Version( 6, 11, 0), "Rendario.Applications.Common.Omp.Tem6110.dll" },
                                                                                   { new Version( 6, 12, 0), "Rendario.Applications.Common.Omp.Tem6120.dll" },
                                                                                   { new Version( 6, 13, 0), "Rendario.Applications.Common.Omp.Tem6130.dll" },
                                                                                   { new Version( 6, 14, 0), "Rendario.Applications.Common.Omp.Tem6140.dll" },
                                                                                   { new Version( 6, 15, 0), "Rendario.Applications.Common.Omp.Tem6150.dll" },
                                                                                   { new Version( 7, 0, 0), "Rendario.Applications.Common.Omp.Tem7000.dll" },
                                                                                   { new Version( 7, 1, 0), "Rendario.Applications.Common.Omp.Tem7010.dll" },
                                                                               };

        /// <summary>
        /// Stores only the given name; nothing checks that the assembly exists or suits the
        /// installed server.
        /// </summary>
        internal class Override : IOmpSelection
        {
            public Override(string ompAssemblyName)
            {
                this.OmpAssemblyName = ompAssemblyName;
            }

            public bool Online => true;
            public string OmpAssemblyName { get; }
            public string Message => null;
        }
    }
}
