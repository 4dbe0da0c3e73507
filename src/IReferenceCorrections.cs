/*
 * Declares a store of Matrix corrections, one per ReferenceCorrectionKey, that can be cleared,
 * added to and queried, with queries able to return null.
 */
using Maps.Plugins.Interfaces;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IReferenceCorrections : IPluginInteroperability
    {
        void ClearReferenceCorrections();
        Matrix? GetReferenceCorrection(ReferenceCorrectionKey referenceCorrectionKey);
        void AddReferenceCorrection(ReferenceCorrectionKey referenceCorrectionKey, Matrix correction);
    }
}
