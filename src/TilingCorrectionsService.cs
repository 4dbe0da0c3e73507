/*
 * Keeps an in-memory list of tiling corrections and persists it as a data-contract file named
 * TilingCorrections.xml under the configuration's application data folder. The constructor loads
 * the file, and each add or save writes the whole list back. Lookups return the first correction
 * whose key equals the requested one. Reads report failures through FileAccessResult while still
 * returning an empty list.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
    using Maps.Common.Utils;
    using Maps.LoggingService;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Media;

    /// <summary>
    /// Stores and provides tiling corrections.
    /// </summary>
    public class TilingCorrectionsService : ITilingCorrectionsService, IPluginInteroperability, IPluginDescriptor
    {
        private List<TilingCorrection> tilingCorrections;

        private const string storageFileName = "TilingCorrections.xml";

        private readonly string storageFilePath;

        public Guid PluginGuid => PluginGuidHolder.Guid;

        /// <summary>
        /// Because loading happens here, a missing or unreadable file starts the service with an
        /// empty list rather than failing construction.
        /// </summary>
        public TilingCorrectionsService(IConfigurationProvider configurationProvider)
        {
            this.storageFilePath = Path.Combine(configurationProvider.CurrentVersionAppDataFullPath, storageFileName);
            this.tilingCorrections = new List<TilingCorrection>();

            this.LoadCorrections();
        }

        /// <summary>
        /// The FileAccessResult is dropped; whatever the read returns, even an empty list after a
        /// failure, replaces the current list.
        /// </summary>
        public void LoadCorrections()
        {
            (FileAccessResult accessResult, List<TilingCorrection> corrections) = this.ReadCorrectionsFromFile(this.storageFilePath);
            this.tilingCorrections = corrections;
        }

        /// <summary>
        /// The given list becomes the stored list itself, so later changes the caller makes to it
        /// show up in lookups; the write result is not checked.
        /// </summary>
        public void SaveCorrections(List<TilingCorrection> newTilingCorrections)
        {
            this.tilingCorrections = newTilingCorrections;
            this.WriteCorrectionsToFile(this.storageFilePath, this.tilingCorrections);
        }

        /// <summary>
        /// Gives null both when no key matches and when the first match is a scale-and-angle
        /// correction without a matrix.
        /// </summary>
        public Matrix? GetCorrectionMatrix(TilingCorrectionKey tilingCorrectionKey)
        {
            return this.tilingCorrections
                .Where(x => x.CorrectionKey.Equals(tilingCorrectionKey))
                .Select(x => x.Matrix)
                .FirstOrDefault();
        }

        public TilingCorrection? GetCorrection(TilingCorrectionKey tilingCorrectionKey)
        {
            return this.tilingCorrections
                .FirstOrDefault(x => x.CorrectionKey.Equals(tilingCorrectionKey));
        }

        /// <summary>
        /// Replaces rather than duplicates: an existing correction with an equal key is removed
        /// first, then the new one is appended and the whole list written out. List.Remove matches
        /// by TilingCorrection's value equality and drops only the first equal element.
        /// </summary>
        public void AddCorrection(TilingCorrectionKey tilingCorrectionKey, Matrix correctionMatrix)
        {
            // check if there is already a correction for the given parameters, if so remove it
            var existingCorrection = this.GetCorrection(tilingCorrectionKey);
            if (existingCorrection != null)
            {
                _ = this.tilingCorrections.Remove(existingCorrection);
            }

            this.tilingCorrections.Add(new TilingCorrection(tilingCorrectionKey, correctionMatrix));
            this.WriteCorrectionsToFile(this.storageFilePath, this.tilingCorrections);
        }

        /// <summary>
        /// Follows the same replace-then-persist order as the matrix overload, storing scale, angle
        /// and quality instead.
        /// </summary>
        public void AddCorrection(TilingCorrectionKey tilingCorrectionKey, double scale, Base.Types.Angle angle, IRegistrationQuality quality)
        {
            // check if there is already a correction for the given parameters, if so remove it
            var existingCorrection = this.GetCorrection(tilingCorrectionKey);
            if (existingCorrection != null)
            {
                _ = this.tilingCorrections.Remove(existingCorrection);
            }

            this.tilingCorrections.Add(new TilingCorrection(tilingCorrectionKey, scale, angle, quality));
            this.WriteCorrectionsToFile(this.storageFilePath, this.tilingCorrections);
        }

        /// <summary>
        /// Returns the live list, not a copy; changes made through it reach the file only on a
        /// later save or add.
        /// </summary>
        public List<TilingCorrection> GetCorrections()
        {
            return this.tilingCorrections;
        }

        public FileAccessResult WriteCorrectionsToFile(string filePath, List<TilingCorrection> tilingCorrections)
        {
            FileAccessResult fileAccessResult;
            // Serializing to memory first means a serialization failure returns an error result
            // before the file is touched; exceptions from File.WriteAllBytes itself are not caught
            // here.
            using (MemoryStream stream = new MemoryStream())
            {
                try
                {
                    DataContractSerializer.Serialize(stream, tilingCorrections);
                }
                catch (Exception ex)
                {
                    string errorMessage = "Failed to save tiling corrections.";
                    Log.Error(this, errorMessage, ex);
                    fileAccessResult = new FileAccessResult(errorMessage);
                    return fileAccessResult;
                }

                File.WriteAllBytes(filePath, stream.ToArray());
            }

            fileAccessResult = new FileAccessResult();
            return fileAccessResult;
        }

        public (FileAccessResult, List<TilingCorrection>) ReadCorrectionsFromFile(string filePath)
        {
            // Every failure path returns a new empty list with the error result, so callers never
            // receive a null list.
            if (!File.Exists(filePath))
            {
                Log.Error(this, "File " + filePath + " not found.");
                return (new FileAccessResult("File " + filePath + " not found."), new List<TilingCorrection>());
            }

            // read the file
            List<TilingCorrection>? corrections;
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    corrections = DataContractSerializer.Deserialize<List<TilingCorrection>>(stream);
                }
            }
            catch (Exception ex)
            {
                Log.Error(this, "Failed to load tiling corrections.", ex);
                // Setting null lets an exception and a null deserialization result share the
                // single import-failed result below.
                corrections = null;
            }

            if (corrections == null)
            {
                Log.Info(this, "Could not deserialize " + filePath + " file.");
                return (new FileAccessResult("Import failed. Please make sure the provided file contains valid exported Maps tiling corrections."), new List<TilingCorrection>());
            }

            return (new FileAccessResult(), corrections);
        }
    }
}
