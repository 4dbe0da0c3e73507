/*
 * Imports tomography presets as tile set templates for the TEM, EFTEM and STEM modes.
 * ImportPresetsForAllModes runs the flow. For each mode it drops the cached presets, rereads them
 * through TomographyPresetReader, notes modes that lack a required key, and checks whether any
 * resulting template name is already taken. It then asks the user whether to continue without the
 * incomplete modes and whether to overwrite existing templates. Each remaining preset is converted
 * with PresetToTemplateConverter, replacing any template of the same name and mode. The
 * tomographyPresets cache is the shared state: ReadPresets fills it and every later step reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Environment = System.Environment;
using MessageDialogResult = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// One reader and one cache per instance; each call to ImportPresetsForAllModes rebuilds the
    /// cache for every supported mode.
    /// </summary>
    public class TomographyPresetImporter
    {
        private readonly IDialogService dialogService;
        private readonly IDialogFactoryService dialogFactoryService;
        private readonly ITileSetTemplatesService templateService;
        private readonly IPluginDescriptor pluginDescriptor;
        private readonly IMicroscope microscope;
        private readonly TomographyPresetReader presetReader;
        /// <summary>
        /// Presets per instrument mode, keyed by preset key such as "Atlas". A mode has no entry
        /// when the reader threw for it.
        /// </summary>
        private readonly Dictionary<InstrumentMode, Dictionary<string, Common.Services.MicroscopeSettings>> tomographyPresets;
        /// <summary>
        /// Appended to a preset's display name to form the template name, e.g. "Search" becomes
        /// "Search (from Tomo)". The clash check and template creation both use it, so they look
        /// for the same names.
        /// </summary>
        private readonly string TomoTemplateSuffix = " (from Tomo)";
        /// <summary>
        /// Modes tried, in this order, on each import. Its count is also compared with the
        /// incomplete-mode list to tell whether every mode failed.
        /// </summary>
        private readonly List<InstrumentMode> supportedInstrumentModes = new List<InstrumentMode> { InstrumentMode.Tem, InstrumentMode.Eftem, InstrumentMode.Stem };

        /// <summary>
        /// Only presets with these keys are kept when reading, and a mode missing any of them is
        /// incomplete, so a complete mode holds exactly four presets.
        /// </summary>
        private readonly List<string> keysToImport = new List<string> { "Atlas", "Overview", "Template", "Exposure" };

        public TomographyPresetImporter(IMicroscope microscope, IDialogService dialogService,
            IDialogFactoryService dialogFactoryService, ITileSetTemplatesService templateService, IPluginDescriptor pluginDescriptor)
        {
            this.dialogService = dialogService;
            this.dialogFactoryService = dialogFactoryService;
            this.templateService = templateService;
            this.pluginDescriptor = pluginDescriptor;
            this.microscope = microscope;

            // The reader computes its file paths once here, from the current user's application
            // data folder.
            presetReader = new TomographyPresetReader();
            tomographyPresets = new Dictionary<InstrumentMode, Dictionary<string, Common.Services.MicroscopeSettings>>();
        }

        public void ImportPresetsForAllModes()
        {
            var willOverwriteTemplates = false;
            // Summed before incomplete modes are removed, so it still includes their presets.
            var presetsForAllModesCount = 0;

            IList<InstrumentMode> unsupportedModes = new List<InstrumentMode>();
            foreach (var mode in supportedInstrumentModes)
            {
                // Clearing first stops the previous run's presets from surviving when this read
                // throws, because ReadPresets then sets no entry.
                ClearLocalPresetCache(mode);
                ReadPresets(mode);
                // No entry means the reader rejected the mode; it is skipped and not reported as
                // incomplete. A missing or unreadable file instead gives an empty entry, which
                // lacks every key and so counts as incomplete.
                if (!tomographyPresets.ContainsKey(mode))
                {
                    continue;
                }
                if (PresetIsMissingImportKey(mode))
                {
                    unsupportedModes.Add(mode);
                }
                // The || skips the name check once an earlier mode has already found a clash.
                willOverwriteTemplates = willOverwriteTemplates || ArePresetNamesAlreadyUsed(mode);
                presetsForAllModesCount += tomographyPresets[mode].Count;
            }

            if (unsupportedModes.Any())
            {
                // Returns false when every supported mode is incomplete or the user cancels, and
                // the import then ends before any template is touched.
                var proceedWithImport = InformUserToRunTomography(unsupportedModes);
                if (!proceedWithImport)
                {
                    return;
                }
                foreach (var unsupportedMode in unsupportedModes)
                {
                    // Removed only after the user agrees, so the conversion loop below sees
                    // complete modes only.
                    tomographyPresets.Remove(unsupportedMode);
                }
            }

            // The overwrite flag was set from every mode that was read, including the incomplete
            // ones just removed.
            if (willOverwriteTemplates && !IsUserOkayWithOverwrite())
            {
                return;
            }

            // Zero here means no mode produced an entry, or every counted entry was empty.
            if (presetsForAllModesCount == 0)
            {
                InformUserToRunTomography();
                return;
            }

            try
            {
                bool allSuccess = true;
                // &= does not short-circuit, so every mode is converted even after one reports
                // failure. A thrown exception, however, skips the remaining modes, and templates
                // already added stay in place.
                foreach (var mode in tomographyPresets.Keys)
                {
                    allSuccess &= MakeTemplatesFromPresets(mode);
                }

                if (allSuccess)
                {
                    InformUserOnSuccessfulImport();
                }
                else
                {
                    InformUserOnPartialSuccessfulImport();
                }
            }
            catch (Exception e)
            {
                Log.Write(e.Message, LogSeverity.Critical);
                InformUserOnErrorDuringImport(e);
            }
        }

        /// <summary>
        /// A mode without a cache entry returns false; otherwise the first key in keysToImport that
        /// is absent returns true.
        /// </summary>
        private bool PresetIsMissingImportKey(InstrumentMode mode)
        {
            if (!tomographyPresets.ContainsKey(mode))
            {
                return false;
            }
            var modePresets = tomographyPresets[mode];
            foreach (var key in keysToImport)
            {
                if (!modePresets.ContainsKey(key))
                {
                    return true;
                }
            }
            return false;
        }

        private void ClearLocalPresetCache(InstrumentMode mode)
        {
            if (!tomographyPresets.ContainsKey(mode))
            {
                return;
            }
            tomographyPresets[mode].Clear();
            tomographyPresets.Remove(mode);
        }

        private void ReadPresets(InstrumentMode mode)
        {
            try
            {
                // The entry is assigned only if the reader returns. Filtering by keysToImport
                // drops every other preset key.
                tomographyPresets[mode] = presetReader.ReadPresets(mode)
                    .Where(preset => keysToImport.Contains(preset.Key))
                    .ToDictionary(x => x.Key, x => x.Value);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Only the reader's unsupported-mode exception is caught here. Any other exception
                // propagates out of ImportPresetsForAllModes, because the read loop there has no
                // handler.
                Log.Write($"The preset reader does not support instrument more {mode}. No presets will be imported", LogSeverity.Warning);
            }
        }

        /// <summary>
        /// Needs the cache entry for the mode, so it must run after ReadPresets; the caller skips a
        /// mode whose read threw.
        /// </summary>
        private bool ArePresetNamesAlreadyUsed(InstrumentMode mode)
        {
            // A clash is an existing template with the suffixed name and the same mode string; the
            // first one found returns true.
            foreach (var preset in tomographyPresets[mode])
            {
                if (
                    templateService.Templates.Any(
                        x => x.DisplayName.Equals($"{preset.Value.DisplayName}{TomoTemplateSuffix}")
                             && x.Mode.Equals(InstrumentModeConverter.InstrumentModeToString(mode)))
                )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only for an Ok result; any other result aborts the import.
        /// </summary>
        private bool IsUserOkayWithOverwrite()
        {
            var msgText = $"Tile Set Templates imported from Tomography might be overwritten.{Environment.NewLine}" +
                          "Do you want to continue?";
            var dlgFactory = dialogFactoryService.CreateSimpleMessageBoxDialog("Warning", msgText,
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.OkCancel,
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Question);
            dialogService.ShowCustomDialog(dlgFactory);
            return dlgFactory.Result == MessageDialogResult.Ok;
        }

        private bool InformUserToRunTomography(IList<InstrumentMode> modes)
        {
            // Puts each mode on its own line, e.g. Stem becomes " - STEM".
            string FormatInstrumentModeAsList() => string.Join(Environment.NewLine, modes.Select(x => $" - {x.ToString().ToUpper()}"));

            string msgPrefix = $"Tomography presets were not complete.{Environment.NewLine}";
            string msgInstrModes = $"The following instrument modes are missing information and are not imported:{Environment.NewLine}";
            string instrModeAsList = FormatInstrumentModeAsList();

            // modes holds distinct values taken from supportedInstrumentModes, so equal counts
            // mean every mode is incomplete. With nothing left to import, only an Ok button is
            // offered and false is returned.
            if (modes.Count == supportedInstrumentModes.Count)
            {
                var msgText = $"{msgPrefix}" +
                              $"{msgInstrModes}" +
                              $"{instrModeAsList}{Environment.NewLine}{Environment.NewLine}" +
                              $"Execute Tomography for all required instrument modes to capture the information, then import again.";
                var dlgFactory = dialogFactoryService.CreateSimpleMessageBoxDialog("Info", msgText,
                    Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok,
                    Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Information);
                dialogService.ShowCustomDialog(dlgFactory);
                return false;
            }
            else
            {
                // The remaining modes are the supported ones not in the list, whether or not they
                // were read. E.g. modes [Stem] gives TEM, EFTEM, and the question ends "instrument
                // modes TEM, EFTEM?".
                List<InstrumentMode> supportedModes = new List<InstrumentMode>();
                foreach (var item in supportedInstrumentModes)
                {
                    if (modes.All(x => x != item))
                    {
                        supportedModes.Add(item);
                    }
                }
                var modesAsString = string.Join(", ", supportedModes.Select(x => x.ToString().ToUpper()));
                var msgText = $"{msgPrefix}" +
                              $"{msgInstrModes}" +
                              $"{instrModeAsList}{Environment.NewLine}{Environment.NewLine}" +
                              $"To solve this, execute Tomography for each of these modes to capture the information, then import again.{Environment.NewLine}" +
                              $"Continue importing presets for instrument mode{(supportedModes.Count() > 1 ? "s" : string.Empty)} {modesAsString}?";
                var dlgFactory = dialogFactoryService.CreateSimpleMessageBoxDialog("Info", msgText,
                    Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.OkCancel,
                    Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Information);
                dialogService.ShowCustomDialog(dlgFactory);
                // Ok means continue without the listed modes.
                return dlgFactory.Result == MessageDialogResult.Ok;
            }
        }

        /// <summary>
        /// Shown when no presets were found at all; it offers no choice.
        /// </summary>
        private void InformUserToRunTomography()
        {
            var msgText = $"No tomography presets were detected.{Environment.NewLine}" +
                          "Make sure you have executed Tomography at least once as the currently logged in user and try again.";
            var dlgFactory = dialogFactoryService.CreateSimpleMessageBoxDialog("Info", msgText,
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok,
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Information);
            dialogService.ShowCustomDialog(dlgFactory);
        }

        private void InformUserOnPartialSuccessfulImport()
        {
            var dlgFactory = dialogFactoryService.CreateSimpleMessageBoxDialog("Import successful",
                "Tomography presets have partially been imported successfully.",
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok,
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Information);
            dialogService.ShowCustomDialog(dlgFactory);
        }

        private void InformUserOnSuccessfulImport()
        {
            var dlgFactory = dialogFactoryService.CreateSimpleMessageBoxDialog("Import successful",
                "Tomography presets have been imported successfully.",
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok,
                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Information);
            dialogService.ShowCustomDialog(dlgFactory);
        }

        private void InformUserOnErrorDuringImport(Exception e)
        {
            var msgText = $"An error occurred while importing tomography presets.{Environment.NewLine}" +
                          $"Please make sure the preset are available and up-to-date and retry import.{Environment.NewLine}" +
                          "If the problem persists, please report the issue to Contoso Instruments service engineer";
            dialogService.ShowUnexpectedError(msgText, e);
        }

        /// <summary>
        /// Returns false if any preset of the mode lacks a display name or fails conversion. Such
        /// presets are logged and skipped, while the mode's other presets are still imported. A
        /// fresh builder and converter are made for each mode.
        /// </summary>
        private bool MakeTemplatesFromPresets(InstrumentMode mode)
        {
            var isSuccess = true;

            var templateBuilder = new TemTileSetTemplateBuilder(templateService);
            var converter = new PresetToTemplateConverter(templateBuilder, microscope);

            foreach (var preset in tomographyPresets[mode])
            {
                if (string.IsNullOrEmpty(preset.Value.DisplayName))
                {
                    isSuccess = false;
                    Log.Write($"TOMO Preset Import Not Successful. Mode {mode.ToString().ToUpper()}, Preset {preset.Key}. DisplayName is not available", LogSeverity.Error);
                    continue;
                }
                var templateName = $"{preset.Value.DisplayName}{TomoTemplateSuffix}";
                // The converter was built around templateBuilder, and the template is taken from
                // that builder only after Convert returns true.
                if (!converter.Convert(mode, templateName, preset.Value))
                {
                    Log.Write($"TOMO Preset Import Not Successful. Mode {mode.ToString().ToUpper()}, Preset {preset.Key}", LogSeverity.Error);
                    isSuccess = false;
                    continue;
                }

                var template = templateBuilder.GetTemplate();
                // Removing first makes the import replace any template with the same display name
                // and mode, which is what the overwrite prompt warned about.
                RemoveIfTemplateExists(template);
                templateService.AddTemplate(template);
            }

            return isSuccess;
        }

        private void RemoveIfTemplateExists(ITileSetTemplate template)
        {
            // ToList copies the matches before any RemoveTemplate call, so the loop does not
            // enumerate Templates while removing from it.
            var templatesWithSameName =
                templateService.Templates.Where(x => x.DisplayName.Equals(template.DisplayName) && x.Mode.Equals(template.Mode)).ToList();
            foreach (var tmpl in templatesWithSameName)
            {
                templateService.RemoveTemplate(tmpl);
            }
        }
    }
}
