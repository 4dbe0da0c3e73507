/*
 * Picks the Omp assembly to load by reading the server version from the TEM platform file. That
 * version is checked against the entries in mapsCompatibleWith, the platform file's own
 * compatibility list, and a table mapping minimum server versions to assembly names. The file's
 * existence is checked once at construction, while the server version is parsed lazily on first
 * use and cached. Online, OmpAssemblyName and Message all derive from these checks.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    class OmpSelection : IOmpSelection
    {
        private readonly string temPlatformFile;
        private readonly string mapsCompatibleWith;
        private readonly Version mapsVersion;
        private readonly IDictionary<Version, string> availableOmpVersionsInOrder;
        private readonly bool temServerIsInstalled;
        private readonly Lazy<Version> temServerVersion;

        internal OmpSelection(string temPlatformFile, string mapsCompatibleWith, Version mapsVersion, IDictionary<Version, string> availableOmpVersions)
        {
            this.temPlatformFile = temPlatformFile;
            this.mapsCompatibleWith = mapsCompatibleWith;
            this.mapsVersion = mapsVersion;
            // Copying into a SortedDictionary orders entries by ascending Version, which
            // OmpAssemblyName relies on when it takes the last match.
            this.availableOmpVersionsInOrder = new SortedDictionary<Version, string>(availableOmpVersions);
            this.temServerIsInstalled = File.Exists(temPlatformFile);
            this.temServerVersion = new Lazy<Version>(this.TemServerVersionFactory);
        }

        /// <summary>
        /// Evaluates left to right and stops at the first false, so the platform file is never
        /// parsed when it is missing.
        /// </summary>
        public bool Online => this.temServerIsInstalled && this.TemServerVersionIsSupported && this.OmpAvailable;

        private bool TemServerVersionIsSupported => this.MapsDefined ||
                                                    this.TemDefined;

        private bool MapsDefined
        {
            get
            {
                // Only the empty string returns early. Otherwise each comma- or
                // semicolon-separated entry must parse as a Version, or Version.Parse throws; each
                // entry is then matched against the server version.
                if (mapsCompatibleWith == "")
                {
                    return false;
                }

                var compatibilityRange = mapsCompatibleWith.Split(new [] { ',', ';' }).Select(Version.Parse);

                return compatibilityRange.Any(range => IsInRange(this.temServerVersion.Value, range));
            }
        }

        private bool TemDefined
        {
            get
            {
                // Reloads the platform file on every call and collects the Version attributes of
                // FullyCompatible descriptors under the queried dependency; the result is true
                // when mapsVersion matches any of them.
                var document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(temPlatformFile);
                var nodes = document.SelectNodes("/RendarioSoftwareCompatibilityList/Dependency[@Product='Maps']/CompatibilityDescriptor[@Status = 'FullyCompatible']/@Version");
                var mapsVersions = from v in nodes.Cast<XmlNode>()
                                   select Version.Parse(v.Value);

                return mapsVersions.Any(range => IsInRange(this.mapsVersion, range));
            }
        }

        private bool OmpAvailable
        {
            get
            {
                // True when at least one table entry's minimum version is not above the server
                // version; an empty table gives false.
                return this.availableOmpVersionsInOrder.Any(v => this.temServerVersion.Value >= v.Key);
            }
        }

        internal static bool IsInRange(Version version, Version range)
        {
            if (range.Build == -1)
            {
                version = new Version(version.Major, version.Minor);
                range = new Version(range.Major, range.Minor);
            }
            else if (range.Revision == -1)
            {
                version = new Version(version.Major, version.Minor, version.Build);
                range = new Version(range.Major, range.Minor, range.Build);
            }

            return version == range;
        }

        private Version TemServerVersionFactory()
        {
            var document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(this.temPlatformFile);
            // If the root lacks Product TEM_Platform, SelectSingleNode returns null and the Value
            // access throws.
            return Version.Parse(document.SelectSingleNode("/RendarioSoftwareCompatibilityList[@Product = 'TEM_Platform']/@Version").Value);
        }

        public string OmpAssemblyName
        {
            get
            {
                if (!this.temServerIsInstalled)
                {
                    return "Rendario.Applications.Common.Omp.Offline.dll";
                }

                // Takes the highest entry not above the server version; with the factory's table,
                // server 7.0.5 picks the 7.0.0 entry. If no entry qualifies, Last throws
                // InvalidOperationException.
                return this.availableOmpVersionsInOrder.Last(ompVersion => this.temServerVersion.Value >= ompVersion.Key).Value;
            }
        }

        public string Message
        {
            get
            {
                // Returns no message when the platform file is missing, even though Online is then
                // false, or when both checks pass.
                if (!this.temServerIsInstalled || this.TemServerVersionIsSupported && this.OmpAvailable)
                {
                    return null;
                }

                var result = new StringBuilder();
                result.AppendFormat( "This version of Maps is incompatible with version {0} of TEM server software.", this.temServerVersion.Value);
                result.AppendLine();
                result.AppendLine();
                result.AppendFormat("Please reinstall TEM server software or install a Maps version that is compatible with {0}.", this.temServerVersion.Value);

                return result.ToString();
            }
        }
    }
}
