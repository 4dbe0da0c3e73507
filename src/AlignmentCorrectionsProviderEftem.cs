/*
 * Provides EFTEM alignment corrections, stored in a fixed XML file in the app-data folder. For
 * propagation, LM keys only reach LM keys, and all other magnification modes form one shared
 * group.
 */
using System.Collections.Generic;
using System.Linq;

using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class AlignmentCorrectionsProviderEftem
        : AlignmentCorrectionsProvider<MagnificationKeyEftem>
    {
        private const string TablePersistanceFileNameEftem = "AlignmentCorrectionsTableEftem.xml";


        public AlignmentCorrectionsProviderEftem(IConfigurationProvider configurationProvider)
            : base(configurationProvider)
        {
            // The configuration provider is already set by the base constructor, so the path can
            // be built here.
            string storageLocation = GetStorageLocationFullPath(TablePersistanceFileNameEftem);

            lookupTable = new AlignmentCorrectionsLookupTable<MagnificationKeyEftem>(
                storageLocation);
        }


        protected override IEnumerable<MagnificationKeyEftem> GetAvailableKeysWithinSameMainMode(MagnificationKeyEftem magKey)
        {
            IEnumerable<MagnificationKeyEftem> availableLookupKeys = lookupTable.GetAllKeys();

            // Any non-LM query may fall back to an entry from a different non-LM mode, but never
            // to an LM entry.
            if (magKey.MagnificationMode != MagnificationModeTem.LM)
            {
                return availableLookupKeys.Where(nowKey => nowKey.MagnificationMode != MagnificationModeTem.LM);
            }

            return availableLookupKeys.Where(nowKey => nowKey.MagnificationMode == MagnificationModeTem.LM);
        }
    }
}
