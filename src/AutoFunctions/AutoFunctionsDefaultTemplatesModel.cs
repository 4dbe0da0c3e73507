/*
 * Keeps the user-created tile set templates that can serve as auto function defaults, together
 * with the template chosen for each instrument mode. Load reads every non-factory template from
 * the template service, builds a fresh acquisition parameter set for each, splits them by TEM,
 * STEM and EFTEM, and resolves the saved per-mode choices from the app settings against that list
 * by guid. Save writes the current choices back and announces them. Load must run before the
 * per-mode getters, which read AvailableTemplates and the selected sets without null checks, and
 * it also reruns whenever the service reports changed templates.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
  public class AutoFunctionsDefaultTemplatesModel : IAutoFunctionsDefaultTemplatesModel
  {
    public List<AutoFunctionTemplateSettings> AvailableTemplates { get; set; }
    public List<AutoFunctionTemplateSettings> TemTemplates { get; set; }
    public List<AutoFunctionTemplateSettings> StemTemplates { get; set; }
    public List<AutoFunctionTemplateSettings> EftemTemplates { get; set; }
    public AutoFunctionTemplatesSettings SelectedTemplatesTem { get; set; }
    public AutoFunctionTemplatesSettings SelectedTemplatesEftem { get; set; }
    public AutoFunctionTemplatesSettings SelectedTemplatesStem { get; set; }
    public event EventHandler SelectedDefaultAutoFunctionTemplatesChanged;
    public event EventHandler AvailableAutoFunctionTemplatesChanged;

    private readonly ITileSetTemplatesService tileSetTemplatesService;
    private readonly ITemAutoFunctionsTemplatesSettings temAppSettings;

    public AutoFunctionsDefaultTemplatesModel(ITileSetTemplatesService tileSetTemplatesService, ITemAutoFunctionsTemplatesSettings temAppSettings)
    {
      this.tileSetTemplatesService = tileSetTemplatesService;
      this.temAppSettings = temAppSettings;

      // With this subscription, each service change reloads the lists and raises both events.
      this.tileSetTemplatesService.TemplatesChanged += TileSetTemplatesService_TemplatesChanged;
    }

    private void OnSelectedDefaultAutoFunctionTemplatesChanged()
    {
      SelectedDefaultAutoFunctionTemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnAvailableAutoFunctionTemplatesChanged()
    {
      AvailableAutoFunctionTemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    public AutoFunctionTemplatesSettings GetSelectedTemplatesForMode(InstrumentMode instrumentMode)
    {
      // Only the three listed modes are handled; any other value throws ArgumentException.
      switch (instrumentMode)
      {
        case InstrumentMode.Eftem:
          return SelectedTemplatesEftem;

        case InstrumentMode.Stem:
          return SelectedTemplatesStem;

        case InstrumentMode.Tem:
          return SelectedTemplatesTem;

        default:
          throw new ArgumentException();
      }
    }

    public List<AutoFunctionTemplateSettings> GetAllTemplatesForMode(InstrumentMode instrumentMode)
    {
      return AvailableTemplates.Where(x => x.InstrumentMode == instrumentMode).ToList();
    }

    public ITemAcquisitionParameters GetSelectedAutoFocusTemplateParametersForMode(InstrumentMode instrumentMode)
    {
      // The chain yields null when no auto-focus template is selected for the mode, which the
      // IsDefault checks below rely on.
      return GetSelectedTemplatesForMode(instrumentMode).AutoFocusTemplateSettings?.AcquisitionParameters;
    }

    public ITemAcquisitionParameters GetSelectedOptiStemTemplateParametersForMode(InstrumentMode instrumentMode)
    {
      return GetSelectedTemplatesForMode(instrumentMode).OptiStemTemplateSettings?.AcquisitionParameters;
    }

    public ITemAcquisitionParameters GetSelectedAutoEucentricTemplateParametersForMode(InstrumentMode instrumentMode)
    {
      return GetSelectedTemplatesForMode(instrumentMode).AutoEucentricTemplateSettings?.AcquisitionParameters;
    }

    public bool IsDefaultAutoEucentricTemplateSelected(InstrumentMode instrumentMode)
    {
      return GetSelectedAutoEucentricTemplateParametersForMode(instrumentMode) != null;
    }

    public bool IsDefaultAutoFocusTemplateSelected(InstrumentMode instrumentMode)
    {
      return GetSelectedAutoFocusTemplateParametersForMode(instrumentMode) != null;
    }

    public void Load()
    {
      // Factory templates are skipped, and the mode string is converted twice: once for the
      // setting and once for the parameter factory.
      AvailableTemplates = tileSetTemplatesService.Templates
        .Where(x => !x.IsFactory)
        .Select(x => new AutoFunctionTemplateSettings(name: x.DisplayName,
          guid: x.Guid,
          instrumentMode: InstrumentModeConverter.StringToInstrumentMode(x.Mode),
          acquisitionParameters: CreateFromPluginParametersObject(
            InstrumentModeConverter.StringToInstrumentMode(x.Mode),
            x.PluginParametersObject))).ToList();

      TemTemplates = GetAllTemplatesForMode(InstrumentMode.Tem);
      StemTemplates = GetAllTemplatesForMode(InstrumentMode.Stem);
      EftemTemplates = GetAllTemplatesForMode(InstrumentMode.Eftem);

      // The per-mode lists and selections are built only after AvailableTemplates is set, because
      // both read it.
      SelectedTemplatesTem = LookupAndAssignTemplates(temAppSettings.AutoFunctionTemplatesSettingsTem);
      SelectedTemplatesEftem = LookupAndAssignTemplates(temAppSettings.AutoFunctionTemplatesSettingsEftem);
      SelectedTemplatesStem = LookupAndAssignTemplates(temAppSettings.AutoFunctionTemplatesSettingsStem);

      // The events fire only after all lists and selections are replaced, so listeners see a
      // consistent state.
      OnAvailableAutoFunctionTemplatesChanged();
      OnSelectedDefaultAutoFunctionTemplatesChanged();
    }

    private ITemAcquisitionParameters CreateFromPluginParametersObject(InstrumentMode instrumentMode, object pluginParametersObject)
    {
      var temAcquisitionParametersFactory = new TemAcquisitionParametersFactory();
      // The factory picks the parameter type for the mode, and the template's object serves only
      // as the source for CopyFrom, so the model keeps its own instance; the cast throws
      // InvalidCastException if that object does not implement ITemAcquisitionParameters.
      var acquisitionParameters = temAcquisitionParametersFactory.Create(instrumentMode);
      acquisitionParameters.CopyFrom((ITemAcquisitionParameters)pluginParametersObject);
      return acquisitionParameters;
    }

    public void Save()
    {
      // Stores the resolved selections as they are, so a slot that lookup left empty stays empty
      // in the settings.
      temAppSettings.AutoFunctionTemplatesSettingsTem = SelectedTemplatesTem;
      temAppSettings.AutoFunctionTemplatesSettingsEftem = SelectedTemplatesEftem;
      temAppSettings.AutoFunctionTemplatesSettingsStem = SelectedTemplatesStem;

      OnSelectedDefaultAutoFunctionTemplatesChanged();
    }

    public AutoFunctionTemplatesSettings LookupAndAssignTemplates(AutoFunctionTemplatesSettings templatesSettings)
    {
      // Builds new selection objects so that each slot points at an instance in
      // AvailableTemplates. A stored guid that is absent from the list, such as a deleted or
      // factory template, gives null. A null stored slot gives a null Guid? that never equals a
      // template guid, so that slot is null as well.
      return new AutoFunctionTemplatesSettings
      {
        AutoFocusTemplateSettings = AvailableTemplates.FirstOrDefault(x => x.Guid == templatesSettings.AutoFocusTemplateSettings?.Guid),
        AutoEucentricTemplateSettings = AvailableTemplates.FirstOrDefault(x => x.Guid == templatesSettings.AutoEucentricTemplateSettings?.Guid),
        OptiStemTemplateSettings = AvailableTemplates.FirstOrDefault(x => x.Guid == templatesSettings.OptiStemTemplateSettings?.Guid)
      };
    }

    private void TileSetTemplatesService_TemplatesChanged(object o, EventArgs e)
    {
      // Reloads everything on each service change.
      Load();
    }
  }
}
