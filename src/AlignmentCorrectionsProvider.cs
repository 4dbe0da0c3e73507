/*
 * Serves alignment corrections for one key type from a lookup table, falling back to the closest
 * lower magnification in the same main mode when no exact entry exists. Derived classes create the
 * table and decide which keys share a main mode. Reads go through GetAlignmentCorrection, and
 * writes go through UpdateOrAddAlignmentCorrection, which picks Update or Add by presence.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public abstract class AlignmentCorrectionsProvider<T>
        where T : struct, IAlignmentCorrectionKey
    {
        /// <summary>
        /// Assigned only by derived constructors; the base constructor leaves it null.
        /// </summary>
        protected IAlignmentCorrectionsLookupTable<T> lookupTable;
        protected readonly IConfigurationProvider configurationProvider;

        public IAlignmentCorrectionsLookupTable<T> LookupTable
        {
            get { return lookupTable; }
        }

        protected AlignmentCorrectionsProvider(IConfigurationProvider configurationProvider)
        {
            this.configurationProvider = configurationProvider;
        }

        protected abstract IEnumerable<T> GetAvailableKeysWithinSameMainMode(T magKey);

        /// <summary>
        /// Takes same-mode keys strictly below magKey, sorts them ascending and keeps the last.
        /// With keys 1000, 5000 and 20000, a query for 10000 gives 5000 and a query for 1000 gives
        /// null. The cast to T? lets LastOrDefault return null instead of a default key.
        /// </summary>
        public T? GetPropagatedKey(T magKey)
        {
            IEnumerable<T?> availableKeys = GetAvailableKeysWithinSameMainMode(magKey)
                .OrderBy(x => x.MagnificationValue)
                .Where(x => x.MagnificationValue < magKey.MagnificationValue)
                .Cast<T?>();

            return availableKeys.LastOrDefault();
        }


        /// <summary>
        /// The table's boolean result is discarded, so a missing or unreadable file silently keeps
        /// the current entries.
        /// </summary>
        public void Load()
        {
            lookupTable.Load();
        }

        /// <summary>
        /// An exact key wins, the propagated lower key comes next, and AlignmentCorrection.Empty
        /// comes last; nothing is written to the table on a fallback.
        /// </summary>
        public AlignmentCorrection GetAlignmentCorrection(T magKey)
        {
            if (lookupTable.Contains(magKey))
            {
                return lookupTable.Get(magKey);
            }

            T? closerKey = GetPropagatedKey(magKey);
            if (closerKey.HasValue)
            {
                return lookupTable.Get(closerKey.Value);
            }

            return AlignmentCorrection.Empty;
        }

        public void UpdateOrAddAlignmentCorrection(T magKey, AlignmentCorrection correction)
        {
            if (lookupTable.Contains(magKey))
            {
                lookupTable.Update(magKey, correction);
            }
            else
            {
                lookupTable.Add(magKey, correction);
            }
        }

        protected string GetStorageLocationFullPath(string storageFileName)
        {
            // The file lives in the configuration provider's app-data folder for the current
            // version.
            return Path.Combine(configurationProvider.CurrentVersionAppDataFullPath, storageFileName);
        }
    }
}
