/*
 * Locates and deserializes the tomography application's saved microscope settings for one
 * instrument mode. The constructor builds a fixed file path per mode in a Parameters folder under
 * the current user's application data folder. ReadPresets maps a mode to its file and picks a
 * deserializer. TEM and EFTEM files hold a dictionary of MicroscopeSettings; the STEM file holds
 * StemMicroscopeSettings, which are converted to the same result type. Callers get an empty
 * dictionary when the file is missing or cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.SharedObjects;
using Maps.Common.Utils.Logging;
using System.IO;
using System.Linq;
using Rendario.Applications.Common.Services;
using Environment = System.Environment;
using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TomographyPresetReader
    {
        internal const string TomographyApplicationName = "Brimerel Scientific Tomography";
        internal const string TemTomographyPresetFilename = "MicroscopeSettings.sxml";
        internal const string EftemTomographyPresetFilename = "EFTEM_MicroscopeSettings.sxml";
        internal const string StemTomographyPresetFilename = "StemMicroscopeSettings.sxml";

        /// <summary>
        /// Set in the constructor. SetUpPersistencePath must run before
        /// SetUpPresetPersistenceFiles, which combines this path with each file name.
        /// </summary>
        private string tomographyPresetPersistencePath;
        private Dictionary<InstrumentMode, string> tomographyPresetPersistenceFiles;

        /// <summary>
        /// Passed to DataContractSerializer so it can deserialize these types where they appear in
        /// place of a declared member type.
        /// </summary>
        internal static readonly List<Type> KnownTypeList = new List<Type>()
        {
            typeof(EquidistantFractionation),
            typeof(VaridistantFractionation),
            typeof(DoseFractionDefinition),
            typeof(ImageStorageParameters),
            typeof(Acquisition),
            typeof(Optics),
        };

        public TomographyPresetReader()
        {
            SetUpPersistencePath();
            SetUpPresetPersistenceFiles();
        }

        private void SetUpPersistencePath()
        {
            tomographyPresetPersistencePath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    TomographyApplicationName, "Parameters");
        }

        private void SetUpPresetPersistenceFiles()
        {
            tomographyPresetPersistenceFiles = new Dictionary<InstrumentMode, string>
            {
                {InstrumentMode.Tem, Path.Combine(tomographyPresetPersistencePath, TemTomographyPresetFilename)},
                {InstrumentMode.Eftem, Path.Combine(tomographyPresetPersistencePath, EftemTomographyPresetFilename)},
                {InstrumentMode.Stem, Path.Combine(tomographyPresetPersistencePath, StemTomographyPresetFilename)},
            };
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any mode not in the mapping, which the importer
        /// catches and logs. A mapped mode whose file is absent gives an empty dictionary instead
        /// of an error.
        /// </summary>
        public Dictionary<string, Common.Services.MicroscopeSettings> ReadPresets(InstrumentMode mode)
        {
            if (!tomographyPresetPersistenceFiles.ContainsKey(mode))
            {
                throw new ArgumentOutOfRangeException(nameof(mode), "The provided instrument mode is not supported.");
            }
            if (!File.Exists(tomographyPresetPersistenceFiles[mode]))
            {
                return new Dictionary<string, Common.Services.MicroscopeSettings>();
            }

            // Only STEM stores a different value type, so it gets its own deserializer.
            return mode != InstrumentMode.Stem
                ? DeserializeTemEftem(tomographyPresetPersistenceFiles[mode])
                : DeserializeStem();
        }

        /// <summary>
        /// Any exception while opening or parsing is logged and turned into an empty dictionary, so
        /// a corrupt file looks the same to callers as a missing one.
        /// </summary>
        private static Dictionary<string, Common.Services.MicroscopeSettings> DeserializeTemEftem(string file)
        {
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    var serializer = new DataContractSerializer(typeof(Dictionary<string, Common.Services.MicroscopeSettings>), KnownTypeList);
                    return (Dictionary<string, Common.Services.MicroscopeSettings>)serializer.ReadObject(fs);
                }
            }
            catch (Exception e)
            {
                Log.WriteException($"Error when parsing preset file: {file}", "Developer2",
                    nameof(TomographyPresetReader), e);
                Log.Write($"Error when parsing tomography preset file: {file}. Returning empty collection!",
                    LogSeverity.Warning);
                return new Dictionary<string, Common.Services.MicroscopeSettings>();
            }
        }

        /// <summary>
        /// Reads its path from the mapping rather than a parameter, so it relies on the constructor
        /// having filled the mapping.
        /// </summary>
        private Dictionary<string, Common.Services.MicroscopeSettings> DeserializeStem()
        {
            var file = tomographyPresetPersistenceFiles[InstrumentMode.Stem];
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    // The serializer must be typed to the stored STEM dictionary. The entries are
                    // then copied into a new dictionary of MicroscopeSettings, because a
                    // dictionary of one value type cannot be cast to a dictionary of another.
                    var serializer = new DataContractSerializer(typeof(Dictionary<string, StemMicroscopeSettings>), KnownTypeList);
                    var settings = (Dictionary<string, Common.Services.StemMicroscopeSettings>)serializer.ReadObject(fs);
                    return settings.ToDictionary(x => x.Key, x => (Common.Services.MicroscopeSettings)x.Value);
                }
            }
            catch (Exception e)
            {
                Log.WriteException($"Error when parsing preset file: {file}", "Developer2",
                    nameof(TomographyPresetReader), e);
                Log.Write($"Error when parsing tomography preset file: {file}. Returning empty collection!",
                    LogSeverity.Warning);
                return new Dictionary<string, Common.Services.MicroscopeSettings>();
            }
        }
    }
}
