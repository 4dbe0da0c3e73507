/*
 * Provides TEM alignment corrections, stored in a fixed XML file in the app-data folder. For
 * propagation, LM keys only reach LM keys, and all other magnification modes form one shared
 * group.
 */
using System.Collections.Generic;
using System.Linq;

using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class AlignmentCorrectionsProviderTem
        : AlignmentCorrectionsProvider<MagnificationKeyTem>
    {
        private const string TablePersistanceFileNameTem = "AlignmentCorrectionsTableTem.xml";


        public AlignmentCorrectionsProviderTem(IConfigurationProvider configurationProvider)
            : base(configurationProvider)
        {
            string storageLocation = GetStorageLocationFullPath(TablePersistanceFileNameTem);

            lookupTable = new AlignmentCorrectionsLookupTable<MagnificationKeyTem>(
                storageLocation);
        }


        protected override IEnumerable<MagnificationKeyTem> GetAvailableKeysWithinSameMainMode(MagnificationKeyTem magKey)
        {
            IEnumerable<MagnificationKeyTem> availableLookupKeys = lookupTable.GetAllKeys();

            // A non-LM query may fall back to an entry from another non-LM mode, while an LM query
            // stays among LM entries.
            if (magKey.MagnificationMode != MagnificationModeTem.LM)
            {
                return availableLookupKeys.Where(nowKey => nowKey.MagnificationMode != MagnificationModeTem.LM);
            }

            return availableLookupKeys.Where(nowKey => nowKey.MagnificationMode == MagnificationModeTem.LM);
        }
    }
}
