/*
 * Chooses the acquisition template an auto-function run uses. A template chosen on the
 * auto-functions container wins, but only its Guid is used. That Guid is looked up in the model's
 * available templates, so the model's instance is returned rather than the stored one. When there
 * is no chosen template, or its Guid is not found, the template that the model selected for the
 * instrument mode is returned instead.
 */
using System;
using System.Linq;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public class AutoFunctionTemplateProvider
    {
        /// <summary>
        /// Provides both the pool of available templates that is searched by Guid and the default
        /// selections for each instrument mode.
        /// </summary>
        private readonly IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel;

        public AutoFunctionTemplateProvider(IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel)
        {
            this.autoFunctionsDefaultTemplatesModel = autoFunctionsDefaultTemplatesModel;
        }

        /// <summary>
        /// A null from the custom lookup means that no template was chosen or that none matched,
        /// and in either case the result comes from the mode defaults. An unknown type throws in
        /// the custom lookup before any fallback is tried.
        /// </summary>
        public AutoFunctionTemplateSettings GetAutoFunctionTemplateForMode(InstrumentMode instrumentMode, AutoFunctionType autoFunctionType, IAutoFunctionsContainer autoFunctionsContainer)
        {
            var autoFunctionTemplateSettings = GetCustomAutoFunctionTemplate(autoFunctionType, autoFunctionsContainer);
            if (autoFunctionTemplateSettings != null)
                return autoFunctionTemplateSettings;

            autoFunctionTemplateSettings = GetDefaultAutoFunctionTemplateForMode(instrumentMode, autoFunctionType);
            return autoFunctionTemplateSettings;
        }

        public AutoFunctionTemplateSettings GetDefaultAutoFunctionTemplateForMode(InstrumentMode instrumentMode, AutoFunctionType autoFunctionType)
        {
            var autoFunctionTemplatesSettings = autoFunctionsDefaultTemplatesModel.GetSelectedTemplatesForMode(instrumentMode);

            switch (autoFunctionType)
            {
                // OptiStem has no default of its own and gets the AutoFocus default template,
                // although a custom OptiStem template is looked up in its own slot.
                case AutoFunctionType.AutoFocus:
                case AutoFunctionType.OptiStem:
                    return autoFunctionTemplatesSettings.AutoFocusTemplateSettings;
                case AutoFunctionType.AutoEucentric:
                    return autoFunctionTemplatesSettings.AutoEucentricTemplateSettings;
                default:
                    throw new ArgumentOutOfRangeException(nameof(autoFunctionType), autoFunctionType, null);
            }
        }

        /// <summary>
        /// Returns null when the slot for the type is empty, or when FirstOrDefault finds no
        /// available template with the stored Guid. A type other than the three handled ones throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private AutoFunctionTemplateSettings GetCustomAutoFunctionTemplate(AutoFunctionType autoFunctionType, IAutoFunctionsContainer autoFunctionsContainer)
        {
            Guid templateGuid;
            switch (autoFunctionType)
            {
                case AutoFunctionType.AutoFocus:
                    if (autoFunctionsContainer.AutoFunctionTemplatesSettings.AutoFocusTemplateSettings == null)
                        return null;
                    templateGuid = autoFunctionsContainer.AutoFunctionTemplatesSettings.AutoFocusTemplateSettings.Guid;
                    break;
                case AutoFunctionType.AutoEucentric:
                    if (autoFunctionsContainer.AutoFunctionTemplatesSettings.AutoEucentricTemplateSettings == null)
                        return null;
                    templateGuid = autoFunctionsContainer.AutoFunctionTemplatesSettings.AutoEucentricTemplateSettings.Guid;
                    break;
                case AutoFunctionType.OptiStem:
                    if (autoFunctionsContainer.AutoFunctionTemplatesSettings.OptiStemTemplateSettings == null)
                        return null;
                    templateGuid = autoFunctionsContainer.AutoFunctionTemplatesSettings.OptiStemTemplateSettings.Guid;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(autoFunctionType), autoFunctionType, null);
            }

            return autoFunctionsDefaultTemplatesModel.AvailableTemplates.FirstOrDefault(x => x.Guid == templateGuid);
        }
    }
}
