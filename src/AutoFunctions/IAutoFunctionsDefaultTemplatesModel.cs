/*
 * Keeps the template lists and the selected templates for each instrument mode (TEM, EFTEM and
 * STEM), and persists them through Load and Save. Callers use the ForMode methods to get the
 * selection or parameters that match an InstrumentMode. They can subscribe to the two events to
 * learn when the selection or the available list changes.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunctionsDefaultTemplatesModel
    {
        event EventHandler SelectedDefaultAutoFunctionTemplatesChanged;
        event EventHandler AvailableAutoFunctionTemplatesChanged;

        List<AutoFunctionTemplateSettings> AvailableTemplates { get; set; }

        List<AutoFunctionTemplateSettings> TemTemplates { get; set; }

        List<AutoFunctionTemplateSettings> StemTemplates { get; set; }

        List<AutoFunctionTemplateSettings> EftemTemplates { get; set; }

        AutoFunctionTemplatesSettings SelectedTemplatesTem { get; set; }

        AutoFunctionTemplatesSettings SelectedTemplatesEftem { get; set; }

        AutoFunctionTemplatesSettings SelectedTemplatesStem { get; set; }

        AutoFunctionTemplatesSettings GetSelectedTemplatesForMode(InstrumentMode instrumentMode);
        List<AutoFunctionTemplateSettings> GetAllTemplatesForMode(InstrumentMode instrumentMode);

        /// <summary>
        /// Each returns the acquisition parameters of the template chosen for that function in the
        /// given mode.
        /// </summary>
        ITemAcquisitionParameters GetSelectedAutoFocusTemplateParametersForMode(InstrumentMode instrumentMode);
        ITemAcquisitionParameters GetSelectedOptiStemTemplateParametersForMode(InstrumentMode instrumentMode);
        ITemAcquisitionParameters GetSelectedAutoEucentricTemplateParametersForMode(InstrumentMode instrumentMode);

        bool IsDefaultAutoEucentricTemplateSelected(InstrumentMode instrumentMode);
        bool IsDefaultAutoFocusTemplateSelected(InstrumentMode instrumentMode);

        void Load();
        void Save();
    }
}
