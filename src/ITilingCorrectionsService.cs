using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;
using System.Collections.Generic;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Library of tiling corrections, keyed by instrument mode, magnification, beam, stage rotation
    /// and tilt. GetCorrectionMatrix returns null when no entry matches the key. The file methods
    /// report success or failure through FileAccessResult.
    /// </summary>
    public interface ITilingCorrectionsService : IPluginInteroperability, IPluginDescriptor
    {
        /// <summary>
        /// Loads all available tilingCorrections and sets the LibraryCorrections to this list
        /// </summary>
        void LoadCorrections();

        /// <summary>
        /// Saves given list of TilingCorrections
        /// </summary>
        void SaveCorrections(List<TilingCorrection> newTilingCorrections);

        /// <summary>
        /// Gets the current list of all available library corrections from memory
        /// </summary>
        /// <returns></returns>
        List<TilingCorrection> GetCorrections();

        /// <summary>
        /// Reads a set of tiling corrections from the given file path
        /// </summary>
        /// <param name="filePath"></param>
        (FileAccessResult, List<TilingCorrection>) ReadCorrectionsFromFile(string filePath);

        /// <summary>
        /// Writes a set of tiling corrections to a given file path
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="tilingCorrections"></param>
        FileAccessResult WriteCorrectionsToFile(string filePath, List<TilingCorrection> tilingCorrections);

        /// <summary>
        /// Provides the correction matrix for the given settings of instrument mode, magnification, beam, stage rotation and tilt angle.
        /// </summary>
        /// <param name="tilingCorrectionKey"></param>
        Matrix? GetCorrectionMatrix(TilingCorrectionKey tilingCorrectionKey);

        /// <summary>
        /// Provides a tiling correction in case it matches with the given key.
        /// </summary>
        /// <param name="tilingCorrectionKey"></param>
        TilingCorrection GetCorrection(TilingCorrectionKey tilingCorrectionKey);

        /// <summary>
        /// Adds a new tiling correction based on the correction matrix to the library corrections collection.
        /// </summary>
        /// <param name="tilingCorrectionKey"></param>
        /// <param name="correctionMatrix"></param>
        void AddCorrection(TilingCorrectionKey tilingCorrectionKey, Matrix correctionMatrix);

        /// <summary>
        /// Adds a new tiling correction based on scale and rotation to the library corrections collection.
        /// </summary>
        /// <param name="tilingCorrectionKey"></param>
        /// <param name="scale"></param>
        /// <param name="angle"></param>
        /// <param name="quality"></param>
        void AddCorrection(TilingCorrectionKey tilingCorrectionKey, double scale, Angle angle, IRegistrationQuality quality);
    }
}
