/*
 * Holds reference corrections in memory, keyed by ReferenceCorrectionKey; lookups give null for
 * keys never added or wiped by clearing.
 */
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class ReferenceCorrections : IReferenceCorrections
    {
        /// <summary>
        /// Keys match through ReferenceCorrectionKey's own equality, so camera names differing only
        /// in letter case share one entry.
        /// </summary>
        private readonly Dictionary<ReferenceCorrectionKey, Matrix> referenceCorrections;
        public Guid PluginGuid => PluginGuidHolder.Guid;

        public ReferenceCorrections()
        {
            referenceCorrections = new Dictionary<ReferenceCorrectionKey, Matrix>();
        }

        public void ClearReferenceCorrections()
        {
            referenceCorrections.Clear();
        }

        public Matrix? GetReferenceCorrection(ReferenceCorrectionKey referenceCorrectionKey)
        {
            if (!referenceCorrections.ContainsKey(referenceCorrectionKey))
                return null;

            return referenceCorrections[referenceCorrectionKey];
        }

        public void AddReferenceCorrection(ReferenceCorrectionKey referenceCorrectionKey, Matrix correction)
        {
            // Indexer assignment replaces the matrix for an existing key instead of throwing, as
            // Add would.
            referenceCorrections[referenceCorrectionKey] = correction;
        }
    }
}
