/*
 * Tests the template manager and the tomography preset importer. Template tests go from a layer to
 * a template (create, save), rebuild it from its stored text with Loaded, update it from a second
 * template, and convert it to another mode by applying it to a layer. Importer tests point
 * XDG_CONFIG_HOME at a new temporary folder before the host starts, write preset files with
 * PresetWriter and run ImportPresetsForAllModes. They then check the resulting templates and the
 * dialog texts, and a Cancel put into the dialog answer queue beforehand decides how a question is
 * answered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Xunit;

namespace Tests
{
    public class TemplateJobsTests
    {
        private static readonly InstrumentMode[] AllModes = { InstrumentMode.Tem, InstrumentMode.Eftem, InstrumentMode.Stem };

        /// <summary>
        /// Starts the plug-in with the user's application-data folder (XDG_CONFIG_HOME on Mono) in a
        /// new temporary folder; the preset reader fixes its path when the plug-in starts.
        /// </summary>
        private static ExampleHost StartWithPresetFolder(out string presetFolder)
        {
            // The previous value is kept so that it can be restored even if starting the host
            // throws.
            var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A new GUID-named folder per call keeps each test from seeing presets written by
            // another.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "tem-tests", "config-" + Guid.NewGuid().ToString("N")));
            try
            {
                // Read while the variable still points at the new folder, so the test writes its
                // files where the importer looks.
                presetFolder = TemplateJobs.PresetFolder;
                return TestHost.Start();
            }
            finally
            {
                // Setting the previous value back also removes the variable when it was not set
                // before, since SetEnvironmentVariable deletes it for null.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            }
        }

        private static ITileSetTemplate Loaded(ExampleHost host, ITileSetTemplate stored)
        {
            // The new template carries only its identity and stored text, so loading has to
            // rebuild the parameters object from that text alone.
            var template = new TileSetTemplate(host.Plugin.MicroscopeManager.PluginGuid, stored.DisplayName, stored.IsFactory, stored.Guid) { SerializedPluginParameters = stored.SerializedPluginParameters };
            Assert.True(host.Plugin.TemplateManager.OnLoadTemplate(template));
            return template;
        }

        /// <summary>
        /// Dialog texts in the order they were shown; tests read the last one or require a single
        /// one.
        /// </summary>
        private static List<string> Shown(ExampleHost host) => host.Services.DialogService.Shown.ToList();

        [Fact]
        public void TemplateFromLayerSavesLoadsUpdatesAndConvertsToAnotherMode()
        {
            var host = TestHost.Start();
            var manager = host.Plugin.TemplateManager;
            var layer = host.CreateTileLayer(InstrumentMode.Tem, 2, 2, 0, 0);
            var layerParameters = host.CacheTem.GetParameters(layer);
            // Distinct values show below which of them reach the template and which are cleared.
            layerParameters.ExposureTime = 0.25;
            layerParameters.Defocus = -3e-6;
            layerParameters.StageZ = 5e-6;

            var template = host.Services.TileSetTemplatesService.CreateTemplate(host.Plugin.MicroscopeManager.PluginGuid);
            template.DisplayName = "Mine (TEM)";
            Assert.True(manager.OnCreateTemplate(layer, template));
            Assert.True(manager.OnSaveTemplate(template));

            var loaded = (AcquisitionParametersTem)Loaded(host, template).PluginParametersObject;
            Assert.Equal(0.25, loaded.ExposureTime);
            Assert.Equal(-3e-6, loaded.Defocus);
            // The fixed focus method is not set by the test; it comes from creating the template.
            Assert.Equal(FocusMethod.Fixed, loaded.FocusMethod);
            Assert.Equal(layerParameters.Magnification, loaded.Magnification);
            Assert.Equal(layerParameters.CameraName, loaded.CameraName);
            // The stored text is the cleared copy, not the layer's own sample values.
            Assert.Null(loaded.StageZ);

            layerParameters.ExposureTime = 0.5;
            var source = host.Services.TileSetTemplatesService.CreateTemplate(host.Plugin.MicroscopeManager.PluginGuid);
            // A second template built from the changed layer serves as the source for the update.
            manager.OnCreateTemplate(layer, source);
            Assert.True(manager.OnUpdateTemplate(template, source));
            Assert.Equal(0.5, ((AcquisitionParametersTem)template.PluginParametersObject).ExposureTime);
            // A layer created from the updated template takes its 0.5 exposure time.
            Assert.Equal(0.5, host.CacheTem.GetParameters(host.CreateTileLayer(InstrumentMode.Tem, 1, 1, 10e-6, 0, template)).ExposureTime);

            var eftemLayer = host.CreateTileLayer(InstrumentMode.Eftem, 1, 1, 20e-6, 0);
            host.CacheEftem.GetParameters(eftemLayer).ExposureTime = 0.125;
            // A TEM template cannot be applied to an EFTEM or a STEM layer as it stands.
            Assert.False(manager.CanApplyTemplateOn(eftemLayer, template));
            Assert.False(manager.CanApplyTemplateOn(host.CreateTileLayer(InstrumentMode.Stem, 1, 1, 30e-6, 0), template));
            // Applying converts the template to the layer's mode: the name suffix becomes EFTEM,
            // and the parameters become EFTEM ones with the layer's 0.125 exposure time and
            // BioQuantum camera.
            Assert.True(manager.OnApplyTileLayer(eftemLayer, template));
            Assert.Equal("Mine (EFTEM)", template.DisplayName);
            var converted = Assert.IsType<AcquisitionParametersEftem>(template.PluginParametersObject);
            Assert.Equal(0.125, converted.ExposureTime);
            Assert.Equal("BioQuantum", converted.CameraName);
            Assert.Null(converted.StageZ);
            // The conversion survives a round trip through the stored text.
            Assert.Equal(0.125, Assert.IsType<AcquisitionParametersEftem>(Loaded(host, template).PluginParametersObject).ExposureTime);
            // After conversion the template matches the EFTEM layer.
            Assert.True(manager.CanApplyTemplateOn(eftemLayer, template));
        }

        [Fact]
        public void StoredTextOfFactoryTemplatesLoadsBack()
        {
            var host = TestHost.Start();
            foreach (var mode in AllModes)
            {
                var factory = host.FactoryTemplate(mode);
                // Each factory template's name ends with its mode in brackets, as given by
                // InstrumentModeToString.
                Assert.EndsWith($" ({InstrumentModeConverter.InstrumentModeToString(mode)})", factory.DisplayName);
                Assert.Equal(factory.PluginParametersObject.GetType(), Loaded(host, factory).PluginParametersObject.GetType());
            }
        }

        [Fact]
        public void ImportPresetsMakesATemplatePerPresetAndMode()
        {
            var host = StartWithPresetFolder(out var folder);
            // With both lists empty, no mode is left out or spoiled, so a preset file is written
            // for each mode.
            PresetWriter.WriteAll(folder, new InstrumentMode[0], new InstrumentMode[0]);

            host.Plugin.TomographyPresetImporter.ImportPresetsForAllModes();

            var templates = host.Services.TileSetTemplatesService.Templates.ToList();
            // Twelve templates: four presets for each of the three modes.
            Assert.Equal(12, templates.Count);
            foreach (var mode in AllModes)
            {
                var names = templates.Where(t => t.Mode == InstrumentModeConverter.InstrumentModeToString(mode)).Select(t => t.DisplayName).OrderBy(n => n);
                Assert.Equal(new[] { "Atlas preset (from Tomo)", "Exposure preset (from Tomo)", "Overview preset (from Tomo)", "Template preset (from Tomo)" }, names);
            }

            // Looks a template up by its mode string and by the preset name plus the suffix the
            // importer adds.
            ITileSetTemplate Template(string mode, string name) => templates.Single(t => t.Mode == mode && t.DisplayName == name + " preset (from Tomo)");
            var tem = (AcquisitionParametersTem)Template("TEM", "Overview").PluginParametersObject;
            Assert.Equal("BM-Ceta", tem.CameraName);
            Assert.Equal(2048, tem.Resolution.Value.Width);
            // The expected magnification is looked up by index 23 in the microscope's list for
            // BM-Ceta rather than written as a number.
            Assert.Equal(host.Plugin.Microscope.AcquisitionTem.GetMagnificationsForCamera("BM-Ceta").Single(m => m.MagnificationIndex == 23).MagnificationValue, tem.Magnification);
            Assert.Equal(1.5, tem.ExposureTime);
            Assert.Equal(4e-6, tem.IlluminatedArea);
            Assert.Null(tem.Focus);
            // Focus also stays null once the template is rebuilt from its stored text.
            Assert.Null(((AcquisitionParametersTem)Loaded(host, Template("TEM", "Overview")).PluginParametersObject).Focus);

            // The simulated microscope has three condenser lenses: EFTEM, like TEM, takes the illuminated area.
            var eftem = (AcquisitionParametersEftem)Template("EFTEM", "Atlas").PluginParametersObject;
            Assert.Equal(2e-6, eftem.IlluminatedArea);
            Assert.Equal(1024, eftem.Resolution.Value.Width);
            Assert.Equal(true, eftem.UseEnergyFilterSlit);

            var stem = (AcquisitionParametersStem)Template("STEM", "Exposure").PluginParametersObject;
            // Compared within a tolerance because the values are floating point.
            Assert.Equal(8e-6, stem.ScanFieldOfView.Value, 12);
            Assert.Equal(0.6, stem.DefaultDetectorContrast.Value, 9);
            Assert.Equal(0.6, stem.DefaultDetectorBrightness.Value, 9);

            Assert.Equal("Import successful: Tomography presets have been imported successfully.", Shown(host).Last());
        }

        [Fact]
        public void ImportingAgainAsksBeforeReplacingAndCancelKeepsTheTemplates()
        {
            var host = StartWithPresetFolder(out var folder);
            PresetWriter.WriteAll(folder, new InstrumentMode[0], new InstrumentMode[0]);
            var importer = host.Plugin.TomographyPresetImporter;
            importer.ImportPresetsForAllModes();
            var first = host.Services.TileSetTemplatesService.Templates.ToList();

            // Cancel answers the overwrite warning raised by importing a second time.
            host.Services.DialogFactoryService.Answers.Enqueue(Result.Cancel);
            importer.ImportPresetsForAllModes();
            Assert.StartsWith("Warning: Tile Set Templates imported from Tomography might be overwritten.", Shown(host).Last());
            // After Cancel the templates are the same objects as after the first import.
            Assert.Equal(first, host.Services.TileSetTemplatesService.Templates);

            // No answer is queued this time, and the import replaces the templates.
            importer.ImportPresetsForAllModes();
            var second = host.Services.TileSetTemplatesService.Templates.ToList();
            Assert.Equal(12, second.Count);
            // The replacements are new templates, with the same set of (mode, name) pairs as
            // before.
            Assert.Empty(second.Intersect(first));
            Assert.Equal(first.Select(t => (t.Mode, t.DisplayName)).OrderBy(x => x), second.Select(t => (t.Mode, t.DisplayName)).OrderBy(x => x));
        }

        [Fact]
        public void MissingOrUnreadablePresetFileLeavesItsModeOut()
        {
            var host = StartWithPresetFolder(out var folder);
            // STEM and EFTEM are passed in the two lists so that their preset files are missing or
            // unreadable.
            PresetWriter.WriteAll(folder, new[] { InstrumentMode.Stem }, new[] { InstrumentMode.Eftem });

            // Cancel answers the question about the unusable modes.
            host.Services.DialogFactoryService.Answers.Enqueue(Result.Cancel);
            host.Plugin.TomographyPresetImporter.ImportPresetsForAllModes();
            var question = Shown(host).Single();
            // The question lists both unusable modes, each on its own line, and asks whether to go
            // on with the remaining one.
            Assert.Contains($" - EFTEM{Environment.NewLine} - STEM{Environment.NewLine}", question);
            Assert.EndsWith("Continue importing presets for instrument mode TEM?", question);
            // Cancelling imports nothing at all, not even for TEM.
            Assert.Empty(host.Services.TileSetTemplatesService.Templates);

            // Without a queued Cancel, the import goes ahead for TEM alone.
            host.Plugin.TomographyPresetImporter.ImportPresetsForAllModes();
            Assert.Equal(new[] { "TEM" }, host.Services.TileSetTemplatesService.Templates.Select(t => t.Mode).Distinct());
            Assert.Equal(4, host.Services.TileSetTemplatesService.Templates.Count());
        }

        [Fact]
        public void NoPresetFilesImportNothing()
        {
            var host = StartWithPresetFolder(out _);

            host.Plugin.TomographyPresetImporter.ImportPresetsForAllModes();

            // With no preset files at all, a single message tells the user to run Tomography
            // first, and no template is made.
            Assert.EndsWith("Execute Tomography for all required instrument modes to capture the information, then import again.", Shown(host).Single());
            Assert.Empty(host.Services.TileSetTemplatesService.Templates);
        }

        [Fact]
        public void PresetsTheMicroscopeCannotTakeAreSkipped()
        {
            var host = StartWithPresetFolder(out var folder);
            PresetWriter.WriteAll(folder, new InstrumentMode[0], new InstrumentMode[0]);
            var tem = PresetWriter.Presets(InstrumentMode.Tem, PresetWriter.Keys);
            // Three TEM presets are spoiled in different ways: a magnification the microscope does
            // not offer, no display name and no optics.
            tem["Atlas"].Optics.TemMagnification.NominalMagnification = 999;
            tem["Overview"].DisplayName = null;
            tem["Template"].Optics = null;
            PresetWriter.Write(Path.Combine(folder, PresetWriter.FileName(InstrumentMode.Tem)), InstrumentMode.Tem, tem);

            host.Plugin.TomographyPresetImporter.ImportPresetsForAllModes();

            Assert.Equal(new[] { "Exposure preset (from Tomo)" }, host.Services.TileSetTemplatesService.Templates.Where(t => t.Mode == "TEM").Select(t => t.DisplayName));
            // Nine templates remain: the twelve from a full import less the three spoiled TEM
            // presets.
            Assert.Equal(9, host.Services.TileSetTemplatesService.Templates.Count());
            // Skipping presets turns the final message into a partial success.
            Assert.Equal("Import successful: Tomography presets have partially been imported successfully.", Shown(host).Last());
        }
    }
}
