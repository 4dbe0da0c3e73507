/*
 * Provides STEM alignment corrections, stored in a fixed XML file in the app-data folder.
 * Propagation is limited to keys with exactly the same magnification mode.
 */
using System.Collections.Generic;
using System.Linq;

using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class AlignmentCorrectionsProviderStem
        : AlignmentCorrectionsProvider<MagnificationKeyStem>
    {
        private const string TablePersistanceFileNameStem = "AlignmentCorrectionsTableStem.xml";

        public AlignmentCorrectionsProviderStem(IConfigurationProvider configurationProvider)
            : base(configurationProvider)
        {
            string storageLocation = GetStorageLocationFullPath(AlignmentCorrectionsProviderStem.TablePersistanceFileNameStem);

            lookupTable = new AlignmentCorrectionsLookupTable<MagnificationKeyStem>(
                storageLocation);
        }


        protected override IEnumerable<MagnificationKeyStem> GetAvailableKeysWithinSameMainMode(MagnificationKeyStem magKey)
        {
            IEnumerable<MagnificationKeyStem> availableLookupKeys = lookupTable.GetAllKeys();
            // Unlike the EFTEM and TEM providers, no modes are grouped here, so a query only falls
            // back within its own mode.
            return availableLookupKeys.Where(nowKey => nowKey.MagnificationMode == magKey.MagnificationMode);
        }
    }
}
