using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal class PresetToTemplateConverter
    {
        private readonly ITemAcquisitionParameterFactory acqParamFactory;
        private readonly ITemTileSetTemplateBuilder templateBuilder;
        private readonly IMicroscope microscope;

        public PresetToTemplateConverter(ITemTileSetTemplateBuilder templateBuilder, IMicroscope microscope)
        {
            this.templateBuilder = templateBuilder;
            this.microscope = microscope;
            this.acqParamFactory = new TemAcquisitionParameterFactory();
        }

        /// <summary>
        /// Configures the object with default values that are appropriate for the mode and preset that was passed in. The template name for configured object
        /// is set by the method to be Name of the preset.
        /// </summary>
        public bool Convert(InstrumentMode mode, string templateName, Rendario.Applications.Common.Services.MicroscopeSettings preset)
        {
            // May return null for a mode the factory does not handle, which then fails on the next
            // call.
            ITemAcquisitionParameters acqParams = acqParamFactory.Create(mode);
            bool derivationSucceeded;
            // Defaults are applied before derivation, so anything the preset does not provide
            // keeps its default value.
            acqParams.SetDefaults().DeriveValuesFrom(preset, microscope, out derivationSucceeded);
            if (!derivationSucceeded)
            {
                // The template builder is left untouched on failure, so it keeps whatever state it
                // had before.
                return false;
            }
            // Starts a new template first so that nothing from an earlier conversion leaks into it;
            // the builder is shared between calls.
            templateBuilder.CreateTemplate()
                .WithBasics(templateName, mode)
                .WithDefaultTileLayerProperties()
                .WithAcquisitionParameters(acqParams);

            return true;
        }
    }
}
