/*
 * Builds tile set templates step by step around one stored template. CreateTemplate asks the
 * template service for a new template tagged with the plugin Guid and must run first, since every
 * With method writes into that stored template. WithAcquisitionParameters copies the given
 * parameters into a new object of the same concrete TEM, EFTEM or STEM type. It clears
 * sample-specific values, and for factory templates also instrument settings, then stores a Base64
 * DataContract serialization of the cleared copy. The other steps set mode and name, the default
 * grid layout, and the tile field width, orientation and resolution computed by the microscope;
 * GetTemplate returns the result.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using System.IO;
    using Maps.Common.Utils;
    using Rendario.Applications.Perseus.Base.Types;
    using Helper;
    using Maps.Common.Extensions;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using MicroscopeAbstraction;

    /// <summary>
    /// Builder class to help the <see cref="TemTileSetTemplateBuilder"/> create Tile set templates.
    /// </summary>
    public class TemTileSetTemplateBuilder : ITemTileSetTemplateBuilder
    {
        private readonly ITileSetTemplatesService templateService;
        /// <summary>
        /// Template under construction; null until CreateTemplate runs, and replaced by each later
        /// CreateTemplate call.
        /// </summary>
        private ITileSetTemplate template;

        /// <summary>
        /// Builds a new instance of the <see cref="TemTileSetTemplateBuilder"/> class.
        /// </summary>
        /// <param name="templateService">A template service used to create templates with the plugin ID in it.</param>
        public TemTileSetTemplateBuilder(ITileSetTemplatesService templateService)
        {
            this.templateService = templateService;
        }

        /// <inheritdoc/>
        public ITemTileSetTemplateBuilder CreateTemplate()
        {
            // Returning this lets the With steps be chained after creation.
            this.template = this.templateService.CreateTemplate(PluginGuidHolder.Guid);
            return this;
        }

        /// <inheritdoc/>
        public ITemTileSetTemplateBuilder WithAcquisitionParameters(ITemAcquisitionParameters parameters)
        {
            // Working on a copy keeps the caller's parameter object unchanged by the clearing that
            // follows.
            this.template.PluginParametersObject = Clone(parameters);

            this.ClearSomeParametersInTemplate(this.template);

            using (var ms = new MemoryStream())
            {
                // The serialized form is taken from the cleared copy, so that it matches
                // PluginParametersObject and holds no sample-specific values.
                DataContractSerializer.Serialize(ms, this.template.PluginParametersObject);
                // The serialized bytes are stored as Base64 text alongside the live object.
                this.template.SerializedPluginParameters = System.Convert.ToBase64String(ms.ToArray());
            }

            return this;
        }

        private static IAcquisitionParameters Clone(IAcquisitionParameters parameters)
        {
            // Cases are tried in the order listed by runtime type; a parameter object matching
            // none of them yields null.
            switch (parameters)
            {
                case AcquisitionParametersEftem _:
                {
                    IAcquisitionParameters newParams = new AcquisitionParametersEftem();
                    newParams.CopyFrom(parameters);
                    return newParams;
                }

                case AcquisitionParametersStem _:
                {
                    IAcquisitionParameters newParams = new AcquisitionParametersStem();
                    newParams.CopyFrom(parameters);
                    return newParams;
                }

                case AcquisitionParametersTem _:
                {
                    IAcquisitionParameters newParams = new AcquisitionParametersTem();
                    newParams.CopyFrom(parameters);
                    return newParams;
                }

                default:
                    return null;
            }
        }

        /// <summary>
        /// Chooses the clearing routine from the runtime type of the cloned parameters; a null or
        /// unknown type matches no branch and nothing is cleared.
        /// </summary>
        private void ClearSomeParametersInTemplate(ITileSetTemplate template)
        {
            if (this.IsEftemTemplate(template))
            {
                ClearSomeParamsInTemplateEftem(template);
            }
            else if (this.IsStemTemplate(template))
            {
                ClearSomeParamsInTemplateStem(template);
            }
            else if (this.IsTemTemplate(template))
            {
                ClearSomeParamsInTemplateTem(template);
            }
        }

        /// <inheritdoc/>
        public bool IsTemTemplate(ITileSetTemplate template)
        {
            return template.PluginParametersObject is AcquisitionParametersTem;
        }

        /// <inheritdoc/>
        public bool IsEftemTemplate(ITileSetTemplate template)
        {
            return template.PluginParametersObject is AcquisitionParametersEftem;
        }

        /// <inheritdoc/>
        public bool IsStemTemplate(ITileSetTemplate template)
        {
            return template.PluginParametersObject is AcquisitionParametersStem;
        }

        private static void ClearSomeParamsInTemplateTem(ITileSetTemplate template)
        {
            // The cast holds because this is only reached after IsTemTemplate returned true.
            var parameters = (AcquisitionParametersTem)template.PluginParametersObject;
            // Focus, stage height and focus points are cleared for every template, factory or not.
            parameters.Focus = null;
            parameters.StageZ = null;
            parameters.FocusPoints = null;
            ResetTilingCorrectionParameters(parameters);
            ResetAcquisitionMetadata(parameters);

            // Factory templates also drop camera, optics and beam settings. Focus method falls
            // back to Fixed with zero defocus, and frame summing falls back to the class default
            // rather than null.
            if (template.IsFactory)
            {
                parameters.CameraName = null;
                parameters.Resolution = null;
                parameters.CameraNoiseReduction = false;
                parameters.CameraFramesSummed = AcquisitionParametersTem.CameraDefaultFramesSummed;
                parameters.CameraElectronCounting = false;
                parameters.CameraAlignIntegratedImage = false;
                parameters.Magnification = null;
                parameters.MagnificationMode = null;
                parameters.FocusMethod = FocusMethod.Fixed;
                parameters.Defocus = 0.0;
                parameters.IlluminatedArea = null;
                parameters.Intensity = null;
                parameters.SpotSize = null;
                parameters.ProbeMode = null;
            }
        }

        private static void ClearSomeParamsInTemplateEftem(ITileSetTemplate template)
        {
            var parameters = (AcquisitionParametersEftem)template.PluginParametersObject;
            parameters.Focus = null;
            parameters.StageZ = null;
            parameters.FocusPoints = null;
            ResetTilingCorrectionParameters(parameters);
            ResetAcquisitionMetadata(parameters);

            // Same clearing as TEM, except that EFTEM parameters have no noise reduction, frame
            // summing or image alignment settings to reset.
            if (template.IsFactory)
            {
                parameters.CameraName = null;
                parameters.Resolution = null;
                parameters.CameraElectronCounting = false;
                parameters.Magnification = null;
                parameters.MagnificationMode = null;
                parameters.FocusMethod = FocusMethod.Fixed;
                parameters.Defocus = 0.0;
                parameters.IlluminatedArea = null;
                parameters.Intensity = null;
                parameters.SpotSize = null;
                parameters.ProbeMode = null;
            }
        }

        private static void ClearSomeParamsInTemplateStem(ITileSetTemplate template)
        {
            // STEM clears scan rotation and both focus values in place of the single Focus used by
            // TEM and EFTEM.
            var parameters = (AcquisitionParametersStem)template.PluginParametersObject;
            parameters.ScanRotation = null;
            parameters.IntensityFocus = null;
            parameters.ObjectiveFocus = null;
            parameters.StageZ = null;
            parameters.FocusPoints = null;
            ResetTilingCorrectionParameters(parameters);
            ResetAcquisitionMetadata(parameters);

            if (template.IsFactory)
            {
                parameters.ScanFieldOfView = null;
                parameters.StemMagnificationMode = null;
                parameters.FocusMethod = FocusMethod.Fixed;
                parameters.SpotSize = null;
                parameters.CameraLength = null;
                parameters.BeamConvergenceAngle = null;
                parameters.BeamConvergenceAngleRange = null;
                parameters.DefaultDetectorContrast = null;
                parameters.DefaultDetectorBrightness = null;
                // The detector list is emptied in place rather than replaced with null.
                parameters.StemDetectorParameters.Clear();
                parameters.AutoFocusFineSearchOnly = null;
                parameters.AutoFocusCoarseStep = null;
                parameters.AutoFocusFineStep = null;
                parameters.AutoFocusNumberOfSteps = null;
                parameters.AutoFocusDwellTime = null;
                parameters.AutoEucentricEnabled = null;
            }
        }

        private static void ResetAcquisitionMetadata(IAcquisitionParameters acqParams)
        {
            // Only parameters implementing ITemAcquisitionParameters have an alignment correction
            // to clear; other types pass through unchanged.
            if (acqParams is ITemAcquisitionParameters temParams)
            {
                temParams.AlignmentCorrection = null;
            }
        }

        private static void ResetTilingCorrectionParameters(ITemAcquisitionParameters parameters)
        {
            parameters.TilingCorrectionEnabled = null;
            parameters.UsedTilingCorrection = null;
        }

        /// <inheritdoc/>
        public ITileSetTemplate GetTemplate()
        {
            return this.template;
        }

        /// <inheritdoc/>
        public ITemTileSetTemplateBuilder WithBasics(string presetName, InstrumentMode mode)
        {
            // The mode is stored in the template as a string produced by InstrumentModeConverter.
            this.template.Mode = InstrumentModeConverter.InstrumentModeToString(mode);
            this.template.DisplayName = presetName;

            return this;
        }

        /// <inheritdoc/>
        public ITemTileSetTemplateBuilder WithDefaultTileLayerProperties()
        {
            // The origin is a zero position, and the grid takes rows, columns and overlap from
            // TemAppSettings, with the same overlap used horizontally and vertically.
            this.template.TileLayer.Origin = new Position(Length.Empty, Length.Empty).ToPluginType();
            this.template.TileLayer.Columns = TemAppSettings.DefaultColumns;
            this.template.TileLayer.Rows = TemAppSettings.DefaultRows;
            this.template.TileLayer.HorizontalOverlap = TemAppSettings.DefaultOverlap;
            this.template.TileLayer.VerticalOverlap = TemAppSettings.DefaultOverlap;
            return this;
        }

        /// <inheritdoc/>
        public ITemTileSetTemplateBuilder WithTileLayerResolutionHfwAndOrientation(InstrumentMode mode, IMicroscope microscope, ITemAcquisitionParameters acqParams)
        {
            // For an unsupported mode the template is returned untouched, so TileHfw, ScanRotation
            // and resolution keep whatever values they had.
            if (!microscope.IsModeSupported(mode))
            {
                return this;
            }

            double hfwInMeters;
            AngleValue fovOrientation;
            // TEM and EFTEM share the acquisition returned by GetAcquisitionForMode with a
            // mode-aware context, while STEM uses AcquisitionStem; a parameter object of the wrong
            // type reaches the context as null through the as casts.
            if (mode != InstrumentMode.Stem)
            {
                IAcquisitionTemEftem acqTemEftem = microscope.GetAcquisitionForMode(mode);
                var fovContext = new FovContextTemEftem(mode, acqParams as IAcquisitionParametersTemEftem);
                hfwInMeters = acqTemEftem.GetViewSize(fovContext).Width.Meters;
                fovOrientation = acqTemEftem.GetViewOrientation(fovContext).ToPluginType();
            }
            else
            {
                IAcquisitionStem acqStem = microscope.AcquisitionStem;
                var fovContext = new FovContextStem(acqParams as IAcquisitionParametersStem);
                hfwInMeters = acqStem.GetViewSize(fovContext).Width.Meters;
                fovOrientation = acqStem.GetViewOrientation(fovContext).ToPluginType();
            }

            // The tile field width is the view width in meters; for example, a view 2 micrometres
            // wide gives a TileHfw of 0.000002.
            this.template.TileLayer.TileHfw = new LengthValue(hfwInMeters);
            this.template.TileLayer.ScanRotation = fovOrientation;

            // ResolutionWidth and ResolutionHeight
            if (acqParams.Resolution.HasValue)
            {
                // Resolution is set only when the parameters carry one; otherwise the layer's
                // existing scan resolution stays.
                this.template.TileLayer.SetScanResolution(acqParams.Resolution.Value.Width, acqParams.Resolution.Value.Height);
            }

            return this;
        }
    }
}
