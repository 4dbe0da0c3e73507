/*
 * Registers the "templates" and "import-presets" jobs and drives the plug-in's template hooks in
 * the order the host calls them. The hooks run from creating a template from a layer, through
 * saving it to text, loading that text into a fresh object and updating it, to making a layer from
 * it and applying a layer of another mode. ImportPresets first writes preset files into the folder
 * the plug-in's importer reads, then runs the import and lists the resulting templates.
 * PresetWriter builds those files as DataContract-serialized dictionaries of preset name to
 * MicroscopeSettings, with STEM values typed as StemMicroscopeSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.SharedObjects;
using InstrumentMode = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode;

namespace Example
{
    /// <summary>
    /// Tile-set templates (TemTileSetTemplateManager) and the import of tomography presets
    /// (TomographyPresetImporter) through the started plug-in.
    /// </summary>
    public static class TemplateJobs
    {
        /// <summary>Folder, under the user's application data, where the plug-in reads the tomography presets.</summary>
        public static string PresetFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brimerel Scientific Tomography", "Parameters");

        /// <summary>
        /// Without an argument, "templates" uses TEM. "import-presets" passes all of its arguments
        /// on as flags.
        /// </summary>
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
            jobs["templates"] = (host, args) => Templates(host, args.Length > 0 ? ParseMode(args[0]) : InstrumentMode.Tem);
            jobs["import-presets"] = (host, args) => ImportPresets(host, args);
        }

        /// <summary>
        /// Matches without regard to case and throws on a name that is not a mode.
        /// </summary>
        public static InstrumentMode ParseMode(string text) =>
            (InstrumentMode)Enum.Parse(typeof(InstrumentMode), text, ignoreCase: true);

        /// <summary>
        /// Factory templates for each supported mode; a template made from a layer of the given
        /// mode, saved, loaded back and updated; a layer of another mode applied to it (mode
        /// conversion) and the refusal of a template of the wrong mode.
        /// </summary>
        public static void Templates(ExampleHost host, InstrumentMode mode)
        {
            var manager = host.Plugin.TemplateManager;
            var templates = host.Services.TileSetTemplatesService;
            // The plug-in's GUID owns every template created or rebuilt here.
            var guid = host.Plugin.MicroscopeManager.PluginGuid;

            foreach (var supported in host.Plugin.MicroscopeManager.GetSupportedModes())
            {
                var factory = host.FactoryTemplate(supported);
                Console.WriteLine($"factory template {supported}: '{factory.DisplayName}' {factory.Guid} grid {factory.TileLayer.Rows}x{factory.TileLayer.Columns}: {Describe(factory.PluginParametersObject)}");
                // Rebuilds the factory template from its stored text alone, keeping its GUID and
                // the factory flag, to check that this text loads on its own.
                var stored = new TileSetTemplate(guid, factory.DisplayName, isFactory: true, guid: factory.Guid) { SerializedPluginParameters = factory.SerializedPluginParameters };
                // The ?. prints an empty type name when loading left no parameter object.
                Console.WriteLine($"  its stored text loads: {manager.OnLoadTemplate(stored)} {stored.PluginParametersObject?.GetType().Name}");
            }

            // A layer of the mode, whose exposure (or dwell time) the user changes.
            var layer = host.CreateTileLayer(mode, 2, 2, 0, 0);
            // The layer's parameters come from whichever mode cache knows the layer. Changing them
            // changes what the template is made from.
            var layerParameters = ParametersOf(host, layer);
            // 0.25 s of exposure for TEM or EFTEM. For STEM, SetExposure turns this into a 25 µs
            // dwell time.
            SetExposure(layerParameters, 0.25);
            Console.WriteLine($"layer '{layer.DisplayName}': {Describe(layerParameters)}");

            // The host: "create template from layer", then save it to its store.
            var created = templates.CreateTemplate(guid);
            created.DisplayName = $"From layer ({InstrumentModeConverter.InstrumentModeToString(mode)})";
            // The mode is set from the manager before OnCreateTemplate runs.
            created.Mode = manager.GetModeForTileLayer(layer);
            Console.WriteLine($"OnCreateTemplate: {manager.OnCreateTemplate(layer, created)}; mode {created.Mode}: {Describe(created.PluginParametersObject)}");
            // OnSaveTemplate fills SerializedPluginParameters, whose length is printed.
            Console.WriteLine($"OnSaveTemplate: {manager.OnSaveTemplate(created)}; {created.SerializedPluginParameters.Length} Base64 characters");
            templates.AddTemplate(created);

            // The host reads the stored template back (a new object holding only the stored text).
            var loaded = new TileSetTemplate(guid, created.DisplayName, guid: created.Guid) { Mode = created.Mode, SerializedPluginParameters = created.SerializedPluginParameters };
            Console.WriteLine($"OnLoadTemplate: {manager.OnLoadTemplate(loaded)}; {loaded.PluginParametersObject?.GetType().Name}: {Describe(loaded.PluginParametersObject)}");

            // The user changes the layer and updates the template from a template of the layer.
            SetExposure(layerParameters, 0.5);
            var source = templates.CreateTemplate(guid);
            // The source template is built from the changed layer, and OnUpdateTemplate then
            // copies its settings into the loaded template.
            manager.OnCreateTemplate(layer, source);
            Console.WriteLine($"OnUpdateTemplate: {manager.OnUpdateTemplate(loaded, source)}; {Describe(loaded.PluginParametersObject)}");
            // After the update, the template is saved and loaded again to check that the updated
            // text still round-trips.
            Console.WriteLine($"OnSaveTemplate after update: {manager.OnSaveTemplate(loaded)}; loads again: {manager.OnLoadTemplate(loaded)}");

            // The host makes a new layer from the template.
            var fromTemplate = host.CreateTileLayer(mode, 1, 1, 10e-6, 0, loaded);
            Console.WriteLine($"new layer from '{loaded.DisplayName}': {Describe(ParametersOf(host, fromTemplate))}");

            // The template fits layers of its own mode only.
            foreach (var layerMode in host.Plugin.MicroscopeManager.GetSupportedModes())
            {
                // The layer already made from the template is reused for its own mode. Every other
                // supported mode gets a new layer 20 µm along X.
                var modeLayer = layerMode == mode ? fromTemplate : host.CreateTileLayer(layerMode, 1, 1, 20e-6, 0);
                Console.WriteLine($"CanApplyTemplateOn({layerMode} layer): {manager.CanApplyTemplateOn(modeLayer, loaded)}");
            }

            // OnApplyTileLayer: the template takes a layer's settings; a layer of another mode
            // converts the template to that mode.
            var target = host.Plugin.MicroscopeManager.GetSupportedModes().FirstOrDefault(m => m != mode);
            var targetLayer = host.CreateTileLayer(target, 1, 1, 30e-6, 0);
            // 0.125 s of exposure, or 12.5 µs of dwell for STEM, so the applied values can be told
            // apart from the template's 0.5.
            SetExposure(ParametersOf(host, targetLayer), 0.125);
            Console.WriteLine($"{target} layer: {Describe(ParametersOf(host, targetLayer))}");
            Console.WriteLine($"OnApplyTileLayer({target} layer, '{loaded.DisplayName}'): {manager.OnApplyTileLayer(targetLayer, loaded)}; now '{loaded.DisplayName}': {Describe(loaded.PluginParametersObject)}");
            // Reloads from the converted text only, with no GUID, to check that the converted
            // template still loads.
            var reloaded = new TileSetTemplate(guid, loaded.DisplayName) { SerializedPluginParameters = loaded.SerializedPluginParameters };
            Console.WriteLine($"its stored text loads: {manager.OnLoadTemplate(reloaded)} {reloaded.PluginParametersObject?.GetType().Name}");
        }

        /// <summary>
        /// Writes the three tomography preset files (unless "--no-write"; "--missing MODE" leaves
        /// one out, "--broken MODE" writes one that is not XML), then runs the plug-in's import and
        /// lists the templates it made.
        /// </summary>
        public static void ImportPresets(ExampleHost host, string[] args)
        {
            // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME when it is set. Without
            // it, the files would land in the user's real configuration folder, so the job stops.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
            {
                Console.WriteLine($"The presets would be written to the user's own {PresetFolder}; set XDG_CONFIG_HOME to a scratch folder first.");
                return;
            }

            var skip = new List<InstrumentMode>();
            var broken = new List<InstrumentMode>();
            // "--missing" and "--broken" each consume the next argument as a mode. One of them
            // given as the last argument makes args[++i] throw IndexOutOfRangeException.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--missing") skip.Add(ParseMode(args[++i]));
                else if (args[i] == "--broken") broken.Add(ParseMode(args[++i]));
            }

            // With "--no-write", the files already in the folder are imported unchanged.
            if (!args.Contains("--no-write"))
            {
                foreach (var file in PresetWriter.WriteAll(PresetFolder, skip, broken))
                    Console.WriteLine($"preset file: {file}");
            }

            host.Plugin.TomographyPresetImporter.ImportPresetsForAllModes();
            // With "--twice", the template count is printed between the imports to show whether a
            // second import adds templates.
            if (args.Contains("--twice"))
            {
                Console.WriteLine($"{host.Services.TileSetTemplatesService.Templates.Count()} templates; importing again");
                host.Plugin.TomographyPresetImporter.ImportPresetsForAllModes();
            }

            Console.WriteLine($"{host.Services.TileSetTemplatesService.Templates.Count()} templates");
            foreach (var template in host.Services.TileSetTemplatesService.Templates)
                Console.WriteLine($"template '{template.DisplayName}' {template.Mode}: {Describe(template.PluginParametersObject)}");
        }

        /// <summary>
        /// The caches are asked in TEM, EFTEM, STEM order, and the first non-null answer is
        /// returned. If all three give null, the result is null.
        /// </summary>
        private static IAcquisitionParameters ParametersOf(ExampleHost host, ITileLayer layer) =>
            host.CacheTem.GetParameters(layer) ?? host.CacheEftem.GetParameters(layer) ?? (IAcquisitionParameters)host.CacheStem.GetParameters(layer);

        /// <summary>
        /// TEM and EFTEM take the value as exposure seconds. STEM takes it scaled by 1e-4 as dwell,
        /// so 0.5 becomes 5e-5 s. Any other parameter type is left unchanged.
        /// </summary>
        private static void SetExposure(IAcquisitionParameters parameters, double seconds)
        {
            if (parameters is IAcquisitionParametersTemEftem tem) tem.ExposureTime = seconds;
            else if (parameters is AcquisitionParametersStem stem) stem.DwellTime = seconds * 1e-4;
        }

        /// <summary>The values of a parameter set the templates carry.</summary>
        public static string Describe(IAcquisitionParameters parameters)
        {
            // The cases are tested in order, so an object that matches more than one pattern is
            // described by the first of them.
            switch (parameters)
            {
                case AcquisitionParametersStem s:
                    return $"STEM resolution {s.Resolution?.Width}x{s.Resolution?.Height}, FOV {s.ScanFieldOfView}, dwell {s.DwellTime}, spot {s.SpotSize}, camera length {s.CameraLength}, detector {s.DefaultStemDetectorName} contrast {s.DefaultDetectorContrast} brightness {s.DefaultDetectorBrightness}, scan rotation {s.ScanRotation}, stage Z {s.StageZ}";
                case AcquisitionParametersEftem e:
                    return $"EFTEM camera {e.CameraName}, resolution {e.Resolution?.Width}x{e.Resolution?.Height}, magnification {e.Magnification} {e.MagnificationMode}, exposure {e.ExposureTime}, spot {e.SpotSize}, illuminated area {e.IlluminatedArea}, intensity {e.Intensity}, focus {e.Focus}, defocus {e.Defocus} {e.FocusMethod}, slit {e.UseEnergyFilterSlit} {e.EnergyFilterSlitWidth}, stage Z {e.StageZ}";
                case AcquisitionParametersTem t:
                    return $"TEM camera {t.CameraName}, resolution {t.Resolution?.Width}x{t.Resolution?.Height}, magnification {t.Magnification} {t.MagnificationMode}, exposure {t.ExposureTime}, spot {t.SpotSize}, illuminated area {t.IlluminatedArea}, intensity {t.Intensity}, focus {t.Focus}, defocus {t.Defocus} {t.FocusMethod}, frames summed {t.CameraFramesSummed}, stage Z {t.StageZ}";
                case null:
                    return "no parameters";
                default:
                    return parameters.GetType().Name;
            }
        }
    }

    /// <summary>
    /// Writes tomography preset files the way the tomography application saves them: a
    /// DataContract dictionary of preset name to MicroscopeSettings (StemMicroscopeSettings for
    /// STEM).
    /// </summary>
    public static class PresetWriter
    {
        /// <summary>
        /// The default preset names. Their order gives each preset its index from 0 to 4, which the
        /// preset builders scale values by.
        /// </summary>
        public static readonly string[] Keys = { "Atlas", "Overview", "Template", "Exposure", "Search" };

        /// <summary>
        /// Passed to DataContractSerializer so that these types can appear inside the serialized
        /// MicroscopeSettings graph.
        /// </summary>
        private static readonly Type[] KnownTypes =
        {
            typeof(EquidistantFractionation), typeof(VaridistantFractionation), typeof(DoseFractionDefinition),
            typeof(ImageStorageParameters), typeof(Acquisition), typeof(Optics),
        };

        /// <summary>
        /// Any mode other than Tem or Eftem gets the STEM file name.
        /// </summary>
        public static string FileName(InstrumentMode mode) =>
            mode == InstrumentMode.Tem ? "MicroscopeSettings.sxml" :
            mode == InstrumentMode.Eftem ? "EFTEM_MicroscopeSettings.sxml" : "StemMicroscopeSettings.sxml";

        /// <summary>
        /// A skipped mode has its file deleted and left out of the returned list, while a broken
        /// one is written and listed. A mode in both lists is skipped, because the skip check comes
        /// first.
        /// </summary>
        public static IEnumerable<string> WriteAll(string folder, ICollection<InstrumentMode> skip, ICollection<InstrumentMode> broken, IEnumerable<string> keys = null)
        {
            Directory.CreateDirectory(folder);
            var written = new List<string>();
            foreach (var mode in new[] { InstrumentMode.Tem, InstrumentMode.Eftem, InstrumentMode.Stem })
            {
                var file = Path.Combine(folder, FileName(mode));
                if (skip.Contains(mode))
                {
                    File.Delete(file);
                    continue;
                }

                if (broken.Contains(mode))
                {
                    File.WriteAllText(file, "this is not a preset file");
                }
                else
                {
                    Write(file, mode, keys ?? Keys);
                }

                written.Add(file);
            }

            return written;
        }

        /// <summary>The presets of a mode under the given keys; STEM presets are StemMicroscopeSettings.</summary>
        public static Dictionary<string, MicroscopeSettings> Presets(InstrumentMode mode, IEnumerable<string> keys) =>
            keys.Select((key, i) => (key, i)).ToDictionary(x => x.key, x => mode == InstrumentMode.Stem ? StemPreset(x.key, x.i) : TemPreset(x.key, x.i, mode));

        /// <summary>
        /// Builds the presets for the keys and writes them with the overload below.
        /// </summary>
        public static void Write(string file, InstrumentMode mode, IEnumerable<string> keys) => Write(file, mode, Presets(mode, keys));

        /// <summary>Writes a preset file: the dictionary as the tomography application stores it for the mode.</summary>
        public static void Write(string file, InstrumentMode mode, IDictionary<string, MicroscopeSettings> presets)
        {
            // For STEM the values are cast to StemMicroscopeSettings, and a value of any other
            // type throws InvalidCastException. The serializer's root type is taken from
            // graph.GetType(), so the root element of the file differs between STEM and the other
            // modes.
            object graph = mode == InstrumentMode.Stem
                ? presets.ToDictionary(x => x.Key, x => (StemMicroscopeSettings)x.Value)
                : (object)new Dictionary<string, MicroscopeSettings>(presets);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // File.Create overwrites an existing file, so any earlier presets in it are replaced.
            using (var stream = File.Create(file))
            {
                new DataContractSerializer(graph.GetType(), KnownTypes).WriteObject(stream, graph);
            }
        }

        /// <summary>A TEM or EFTEM preset on the BM-Ceta (or BioQuantum) camera; the i-th preset uses a higher magnification index.</summary>
        public static MicroscopeSettings TemPreset(string key, int i, InstrumentMode mode)
        {
            // The values grow with the index i. For i = 2, the magnification index is 26, the spot
            // index is 5, the beam diameter is 6e-6 m and the exposure is 2.5 s. Only EFTEM
            // presets get an energy filter with the slit inserted.
            var settings = new MicroscopeSettings
            {
                DisplayName = key + " preset",
                Acquisition = new Acquisition(),
                Optics = new Optics
                {
                    TemMagnification = new TemMagnification(20 + 3 * i, null),
                    SpotIndex = 3 + i,
                    Intensity = 0.4,
                    BeamDiameter = 2e-6 * (i + 1),
                    Focus = 0.01,
                    Defocus = -2e-6,
                    ProbeMode = ProbeMode.tsm_ProbeMode_micro,
                    Apertures = new ApertureSettings { C2Aperture = new ApertureSetting { Name = "C2", Diameter = 50e-6 } },
                    EnergyFilter = mode == InstrumentMode.Eftem ? new EnergyFilterSettings { EnergySelectionSlitInserted = true, EnergySelectionSlitWidth = 20 } : null,
                },
                DirectCalibrations = new DirectCalibrations { ImageShift = new SizeF(1e-7f, -2e-7f) },
            };
            // This relies on new Acquisition() already providing a Camera, since Camera is never
            // assigned here.
            settings.Acquisition.Camera.Name = mode == InstrumentMode.Eftem ? "BioQuantum" : "BM-Ceta";
            settings.Acquisition.Camera.ExposureTime = 0.5 + i;
            settings.Acquisition.Camera.Binning = new Point(2, 2);
            // Camera-specific inputs are stored as a string-to-object dictionary, and the
            // serializer has to handle the boxed bool and int values.
            settings.Acquisition.Camera.CameraSpecificInput = new Dictionary<string, object> { { "ElectronCountingEnabled", false }, { "CetaFramesSummed", 2 } };
            return settings;
        }

        /// <summary>A STEM preset with the HAADF detector.</summary>
        public static StemMicroscopeSettings StemPreset(string key, int i)
        {
            // Only dwell time and field of view change with i. For i = 1, the dwell is 4e-6 s and
            // the field of view is 4e-6 m, while resolution, detector and spot stay fixed. The key
            // appears only in the display name.
            var settings = new StemMicroscopeSettings
            {
                DisplayName = key + " preset",
                Acquisition = new Acquisition
                {
                    ScanSettings = new ScanSettings { Resolution = new Size(512, 512), DwellTime = 2e-6 * (i + 1), ScanRotation = 0.1 },
                    ScanningDetector = new ScanningDetector { Name = "HAADF", Gain = 60, Offset = 20, Inserted = true },
                },
                Optics = new Optics
                {
                    SpotIndex = 6,
                    StemFieldOfView = 2e-6 * (i + 1),
                    Cameralength = 0.1,
                    BeamConvergence = 0.01,
                    ProbeMode = ProbeMode.tsm_ProbeMode_nano,
                    ObjectiveLensMode = ObjectiveLensMode.tsm_ObjectiveLensMode_stem,
                },
            };
            return settings;
        }
    }
}
