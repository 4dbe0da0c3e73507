using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// RestoreSettings puts back the lens settings changed by normalization.
    /// </summary>
    public interface INormalizer
    {
        /// <summary>
        /// Normalizes all lenses.
        /// </summary>
        /// <returns>the normalizing time in seconds</returns>
        public double Normalize(Lenses lenses);

        public void RestoreSettings();


    }
}
