/*
 * Turns acquisition parameters into tile-set templates and back for three instrument modes: TEM,
 * STEM and EFTEM. A template's mode is decided only by the runtime type of its
 * PluginParametersObject. Parameters come from a tile layer (through the per-mode data caches of
 * ITemTileLayerManager) or from built-in defaults. They are copied into a new object, stripped of
 * position-, focus- and run-specific values, and stored as base64 text in
 * SerializedPluginParameters; OnLoadTemplate reads that text back into an object. OnApplyTileLayer
 * can also convert a template to the layer's mode, swapping the name suffix. Factory templates
 * also lose camera, optics and detector settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Maps.Common.Extensions;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;

/// <summary>
/// Stateless apart from the injected services: every method works on the template or layer passed
/// in, so calls may come in any order, except that OnLoadTemplate must run before the Is*Template
/// checks can see a type on a freshly deserialized template.
/// </summary>
public class TemTileSetTemplateManager : ITemTileSetTemplateManager
{
    /// <summary>
    /// Supplies the plugin id that templates and layers must carry for CanServe and OnLoadTemplate
    /// to accept them.
    /// </summary>
    private readonly IPluginDescriptor pluginDescriptor;
    private readonly ITemTileLayerManager temTileLayerManager;
    private readonly ITileSetTemplatesService tileSetTemplatesService;
    /// <summary>
    /// May be null; OnApplyTileLayer then skips its supported-mode check instead of refusing.
    /// </summary>
    private readonly IMicroscope microscope;

    /// <summary>
    /// Name suffixes that mark a template's mode; OnApplyTileLayer swaps one for another with
    /// string.Replace, which replaces every occurrence in the name, not only a trailing one.
    /// </summary>
    private const string DefaultEftemTemplateSuffix = " (EFTEM)";
    private const string DefaultStemTemplateSuffix = " (STEM)";
    private const string DefaultTemTemplateSuffix = " (TEM)";

    /// <summary>
    /// Fixed ids handed to the caller's factory delegate in CreateFactoryTemplates, one per mode,
    /// so each mode's factory template gets the same id on every call.
    /// </summary>
    private readonly Guid TEMFactoryTemplateId = new("{68353A88-46C9-4070-93F7-F530EBAED821}");
    private readonly Guid STEMFactoryTemplateId = new("{CD0A9C9E-4984-467C-8E33-4FE8D37CC3E6}");
    private readonly Guid EFTEMFactoryTemplateId = new("{63B890CB-79AD-4243-AC40-BD99220864E0}");

    public TemTileSetTemplateManager(IPluginDescriptor pluginDescriptor, IMicroscope microscope,
        ITileSetTemplatesService tileSetTemplatesService, ITemTileLayerManager temTileLayerManager)
    {
        // No argument is null-checked here; microscope is the only one whose null is handled
        // later.
        this.pluginDescriptor = pluginDescriptor;
        this.microscope = microscope;
        this.tileSetTemplatesService = tileSetTemplatesService;
        this.temTileLayerManager = temTileLayerManager;
    }

    #region Implementation of IPluginDescriptor

    /// <inheritdoc />
    public Guid PluginGuid => pluginDescriptor.PluginGuid;

    #endregion

    #region Implementation of ITileSetTemplateManager

    /// <inheritdoc />
    public bool CanServe(ITileSetTemplate template) => ((ILayerPluginInfo)template.TileLayer).PluginGuid == PluginGuid
                                                       && (IsEftemTemplate(template) || IsStemTemplate(template) || IsTemTemplate(template));

    /// <inheritdoc />
    public bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template)
    {
        // Make sure both the Template and TileLayer to be used are supported by this plugin.
        if (!temTileLayerManager.CanServe(tileLayer) || !CanServe(template))
            return false;

        // Layer kind and template kind must match. For example, a STEM layer with a TEM template
        // gives false even though both pass CanServe; OnApplyTileLayer, by contrast, converts such
        // a template.
        return (temTileLayerManager.IsEftemTileLayer(tileLayer) && IsEftemTemplate(template)) ||
               (temTileLayerManager.IsStemTileLayer(tileLayer) && IsStemTemplate(template)) ||
               (temTileLayerManager.IsTemTileLayer(tileLayer) && IsTemTemplate(template));
    }

    /// <inheritdoc />
    public bool OnLoadTemplate(ITileSetTemplate template)
    {
        // The cast sits outside the try block, so a TileLayer that does not implement
        // ILayerPluginInfo throws instead of returning false.
        if (((ILayerPluginInfo)template.TileLayer).PluginGuid != PluginGuid)
            return false;

        // Tries the three parameter types in turn (EFTEM, STEM, TEM); the first one for which
        // Deserialize returns non-null is kept. Any exception, including a malformed base64
        // string, makes the whole load return false.
        try
        {
            // The base64 text is decoded again into a new stream for each attempt, so every
            // deserialization starts reading at the beginning of the data.
            using var dataStreamEftem = new MemoryStream(Convert.FromBase64String(template.SerializedPluginParameters));
            var parametersEftem = DataContractSerializer.Deserialize<AcquisitionParametersEftem>(dataStreamEftem);
            if (parametersEftem != null)
            {
                template.PluginParametersObject = parametersEftem;
                return true;
            }

            using var dataStreamStem = new MemoryStream(Convert.FromBase64String(template.SerializedPluginParameters));
            var parametersStem = DataContractSerializer.Deserialize<AcquisitionParametersStem>(dataStreamStem);
            if (parametersStem != null)
            {
                template.PluginParametersObject = parametersStem;
                return true;
            }

            using var dataStreamTem = new MemoryStream(Convert.FromBase64String(template.SerializedPluginParameters));
            var parametersTem = DataContractSerializer.Deserialize<AcquisitionParametersTem>(dataStreamTem);
            if (parametersTem != null)
            {
                template.PluginParametersObject = parametersTem;
                return true;
            }

            // Reached only when all three deserializations returned null; PluginParametersObject
            // is left as it was.
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public bool OnSaveTemplate(ITileSetTemplate template)
    {
        // CanServe already requires the parameters object to be one of the three types, so in
        // normal use one of the cases below is taken.
        if (!CanServe(template))
            return false;

        using var dataStream = new MemoryStream();

        // switch (true) with when guards acts as an if/else chain: the guards are tested top to
        // bottom and the first true one wins.
        switch (true)
        {
            case true when IsEftemTemplate(template):
                var paramsEftem = (AcquisitionParametersEftem)template.PluginParametersObject;
                DataContractSerializer.Serialize(dataStream, paramsEftem);
                break;
            case true when IsStemTemplate(template):
                var paramsStem = (AcquisitionParametersStem)template.PluginParametersObject;
                DataContractSerializer.Serialize(dataStream, paramsStem);
                break;
            case true when IsTemTemplate(template):
                var paramsTem = (AcquisitionParametersTem)template.PluginParametersObject;
                DataContractSerializer.Serialize(dataStream, paramsTem);
                break;
            default:
                throw new ArgumentException(Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Resources
                    .TemTileSetTemplateManager_OnSaveTemplate_TemplateIsNotTemEftemOrStem);
        }

        // ToArray copies the whole written buffer whatever the stream position, so no rewind is
        // needed after Serialize.
        template.SerializedPluginParameters = Convert.ToBase64String(dataStream.ToArray());
        return true;
    }

    /// <inheritdoc />
    public bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template)
    {
        // Make sure this plugin can handle the Layer.
        if (!temTileLayerManager.CanServe(tileLayer))
            return false;

        // Taken from the layer's own cache for its mode, then copied by ApplyParametersToTemplate,
        // so clearing fields on the template does not change the cached parameters.
        IAcquisitionParameters parameters;

        switch (true)
        {
            case true when temTileLayerManager.IsEftemTileLayer(tileLayer):
                parameters = temTileLayerManager.EftemTileLayerDataCache.GetParameters(tileLayer);
                break;
            case true when temTileLayerManager.IsStemTileLayer(tileLayer):
                parameters = temTileLayerManager.StemTileLayerDataCache.GetParameters(tileLayer);
                break;
            case true when temTileLayerManager.IsTemTileLayer(tileLayer):
                parameters = temTileLayerManager.TemTileLayerDataCache.GetParameters(tileLayer);
                break;
            default:
                throw new ArgumentException(string.Format(string.Format(Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties
                    .Resources.TemTileSetTemplateManager_OnCreateTemplate_SourceLayerIsNotValidType, tileLayer.GetType().FullName)));
        }
        
        // Copies, clears and serializes in one step, so PluginParametersObject and
        // SerializedPluginParameters agree when this returns.
        ApplyParametersToTemplate(template, parameters);

        return true;
    }

    /// <inheritdoc />
    public bool OnUpdateTemplate(ITileSetTemplate targetTemplate, ITileSetTemplate sourcetemplate)
    {
        // No CanServe check: the source object is cast directly. If it is none of the three types,
        // Clone yields null, so the target's parameters become null and no field is cleared.
        ApplyParametersToTemplate(targetTemplate, (IAcquisitionParameters)sourcetemplate.PluginParametersObject);

        return true;
    }

    /// <summary>
    /// Builds at most one template, for the mode string given. A string that matches none of the
    /// three converted InstrumentMode values returns an empty list, and the delegate is not called.
    /// </summary>
    public List<ITileSetTemplate> CreateFactoryTemplates(string mode, Func<Guid, ITileSetTemplate> factoryTemplateCreation)
    {
        var templates = new List<ITileSetTemplate>();

        ITileSetTemplate template;
        IAcquisitionParameters defaultParameters;

        switch (true)
        {
            case true when mode == InstrumentModeConverter.InstrumentModeToString(InstrumentMode.Eftem):
                // The delegate creates the template from the mode's fixed id; what it returns, and
                // whether its TileLayer is set, is up to the caller.
                template = factoryTemplateCreation(EFTEMFactoryTemplateId);
                defaultParameters = new DefaultTemplateAcquisitionParametersEftem();

                // Appends the suffix only once. For example, "Survey" becomes "Survey (EFTEM)",
                // while "Survey (EFTEM)" is left unchanged.
                AddTemplateNameSuffixIfNeeded(template, DefaultEftemTemplateSuffix);
                break;
            case true when mode == InstrumentModeConverter.InstrumentModeToString(InstrumentMode.Stem):
                template = factoryTemplateCreation(STEMFactoryTemplateId);
                defaultParameters = new DefaultTemplateAcquisitionParametersStem();

                AddTemplateNameSuffixIfNeeded(template, DefaultStemTemplateSuffix);
                break;
            case true when mode == InstrumentModeConverter.InstrumentModeToString(InstrumentMode.Tem):
                template = factoryTemplateCreation(TEMFactoryTemplateId);
                defaultParameters = new DefaultTemplateAcquisitionParametersTem();

                AddTemplateNameSuffixIfNeeded(template, DefaultTemTemplateSuffix);
                break;
            default:
                return templates;
        }


        // Renames only the first channel definition; a null or empty list is skipped.
        if (template.TileLayer.ChannelDefinitions != null && template.TileLayer.ChannelDefinitions.Count > 0)
        {
            template.TileLayer.ChannelDefinitions.First().DisplayName = "Image";
        }

        // The default parameter object is copied and cleared like layer parameters. Camera and
        // optics are reset as well only if the created template reports IsFactory.
        ApplyParametersToTemplate(template, defaultParameters);

#pragma warning disable 618
        InitLayerTileRecipeParametersFromTemAppSettings(template.TileLayer);
#pragma warning restore 618

        templates.Add(template);

        return templates;
    }

    /// <inheritdoc />
    public bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template) =>
        CanServe(template);

    /// <inheritdoc />
    public bool OnApplyTileLayer(ITileLayer tileLayer, ITileSetTemplate template)
    {
        // Make sure both the Template and TileLayer to be used are supported by this plugin.
        if (!temTileLayerManager.CanServe(tileLayer) || !CanServe(template))
            return false;

        // sourceParams holds the layer's cached parameters; tmplParams is the template's object of
        // the layer's mode, which they are copied into.
        IAcquisitionParameters sourceParams;
        IAcquisitionParameters? tmplParams;

        switch (true)
        {
            case true when temTileLayerManager.IsEftemTileLayer(tileLayer):
                // Refuses the apply before touching the template when a microscope is present but
                // does not support EFTEM; with no microscope the check is skipped.
                if ((microscope != null) && !microscope.IsModeSupported(InstrumentMode.Eftem))
                    return false;

                sourceParams = temTileLayerManager.EftemTileLayerDataCache.GetParameters(tileLayer);

                // A template of another mode is converted: its parameters become a new empty EFTEM
                // object, and the suffix is swapped, e.g. "Grid (TEM)" becomes "Grid (EFTEM)". A
                // name without the old suffix stays the same.
                if (IsTemTemplate(template))
                {
                    template.PluginParametersObject = new AcquisitionParametersEftem();
                    template.DisplayName = template.DisplayName.Replace(DefaultTemTemplateSuffix, DefaultEftemTemplateSuffix);
                }

                if (IsStemTemplate(template))
                {
                    template.PluginParametersObject = new AcquisitionParametersEftem();
                    template.DisplayName = template.DisplayName.Replace(DefaultStemTemplateSuffix, DefaultEftemTemplateSuffix);
                }

                // After the conversions above, the object is always EFTEM here, because CanServe
                // allowed only the three types and the other two were replaced.
                tmplParams = template.PluginParametersObject as AcquisitionParametersEftem;

                break;
            case true when temTileLayerManager.IsStemTileLayer(tileLayer):
                // Same pattern as the EFTEM branch: mode support check, cached parameters,
                // conversion of TEM or EFTEM templates to STEM.
                if ((microscope != null) && !microscope.IsModeSupported(InstrumentMode.Stem))
                    return false;

                sourceParams = temTileLayerManager.StemTileLayerDataCache.GetParameters(tileLayer);

                if (IsTemTemplate(template))
                {
                    template.PluginParametersObject = new AcquisitionParametersStem();
                    template.DisplayName = template.DisplayName.Replace(DefaultTemTemplateSuffix, DefaultStemTemplateSuffix);
                }

                if (IsEftemTemplate(template))
                {
                    template.PluginParametersObject = new AcquisitionParametersStem();
                    template.DisplayName = template.DisplayName.Replace(DefaultEftemTemplateSuffix, DefaultStemTemplateSuffix);
                }

                tmplParams = template.PluginParametersObject as AcquisitionParametersStem;

                break;
            case true when temTileLayerManager.IsTemTileLayer(tileLayer):
                // Same pattern for TEM: EFTEM and STEM templates are converted to a new TEM
                // parameters object with the TEM suffix.
                if ((microscope != null) && !microscope.IsModeSupported(InstrumentMode.Tem))
                    return false;

                sourceParams = temTileLayerManager.TemTileLayerDataCache.GetParameters(tileLayer);

                if (IsEftemTemplate(template))
                {
                    template.PluginParametersObject = new AcquisitionParametersTem();
                    template.DisplayName = template.DisplayName.Replace(DefaultEftemTemplateSuffix, DefaultTemTemplateSuffix);
                }

                if (IsStemTemplate(template))
                {
                    template.PluginParametersObject = new AcquisitionParametersTem();
                    template.DisplayName = template.DisplayName.Replace(DefaultStemTemplateSuffix, DefaultTemTemplateSuffix);
                }

                tmplParams = template.PluginParametersObject as AcquisitionParametersTem;

                break;
            // Reached when temTileLayerManager serves the layer but classifies it as none of the
            // three kinds.
            default:
                throw new ArgumentException(
                    string.Format(Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties.Resources
                        .TemTileSetTemplateManager_OnApplyTileLayer_LayerIsNotValidType, tileLayer.GetType().FullName));
        }

        // The layer values overwrite the template's object first; clearing runs afterwards, so
        // stage, focus and run-specific values copied from the layer do not reach the serialized
        // text.
        tmplParams.CopyFrom(sourceParams);

        ClearSomeParametersInTemplate(template);

        using var dataStream = new MemoryStream();
        // Serializes the same object that was just cleared, so the stored text matches
        // PluginParametersObject.
        DataContractSerializer.Serialize(dataStream, tmplParams);
        template.SerializedPluginParameters = Convert.ToBase64String(dataStream.ToArray());

        return true;
    }

    /// <inheritdoc />
    public string GetModeForTileLayer(ITileLayer layerAdapter) =>
        temTileLayerManager.IsTemTileLayer(layerAdapter) ? InstrumentModeConverter.InstrumentModeToString(InstrumentMode.Tem) :
        temTileLayerManager.IsStemTileLayer(layerAdapter) ? InstrumentModeConverter.InstrumentModeToString(InstrumentMode.Stem) :
        temTileLayerManager.IsEftemTileLayer(layerAdapter) ? InstrumentModeConverter.InstrumentModeToString(InstrumentMode.Eftem) :
        InstrumentModeConverter.InstrumentModeToString(InstrumentMode.Unknown);


    /// <inheritdoc />
    public SizeLength? CalculateTileLayerTemplateSize(ITileSetTemplate template)
    {
        // No size is computed; every template yields null.
        return null;
    }

    /// <inheritdoc />
    public bool IsActiveTemplateMode(InstrumentMode templateMode) =>
        tileSetTemplatesService.ActivateTemplate.Mode == InstrumentModeConverter.InstrumentModeToString(templateMode);

    /// <inheritdoc />
    public bool IsTemTemplate(ITileSetTemplate template) => template.PluginParametersObject is AcquisitionParametersTem;

    /// <inheritdoc />
    public bool IsEftemTemplate(ITileSetTemplate template) => template.PluginParametersObject is AcquisitionParametersEftem;

    /// <inheritdoc />
    public bool IsStemTemplate(ITileSetTemplate template) => template.PluginParametersObject is AcquisitionParametersStem;

    #endregion

    #region Private method

    /// <summary>
    /// EndsWith(string) uses a culture-sensitive comparison; only an exact trailing suffix counts,
    /// not one elsewhere in the name.
    /// </summary>
    private static void AddTemplateNameSuffixIfNeeded(ITileSetTemplate template, string suffix)
    {
        if (!template.DisplayName.EndsWith(suffix))
        {
            template.DisplayName += suffix;
        }
    }

    private void ApplyParametersToTemplate(ITileSetTemplate template, IAcquisitionParameters parameters)
    {
        // Assigns a new object so the caller's parameters, often a layer cache entry, are not
        // changed by the clearing on the next line.
        template.PluginParametersObject = Clone(parameters);
        ClearSomeParametersInTemplate(template);

        // The serialized text is taken from the cleared copy, so that it matches
        // PluginParametersObject and OnLoadTemplate can read it back.
        using var dataStream = new MemoryStream();
        DataContractSerializer.Serialize(dataStream, template.PluginParametersObject);
        template.SerializedPluginParameters = Convert.ToBase64String(dataStream.ToArray());
    }

    /// <summary>
    /// Makes a new instance of the same concrete type, filled by CopyFrom. A null input matches no
    /// type pattern, so it returns null, as does any other type.
    /// </summary>
    private static IAcquisitionParameters? Clone(IAcquisitionParameters? parameters)
    {
        IAcquisitionParameters? newParameters;

        switch (parameters)
        {
            case AcquisitionParametersEftem:
                newParameters = new AcquisitionParametersEftem();
                newParameters.CopyFrom(parameters);
                break;
            case AcquisitionParametersStem:
                newParameters = new AcquisitionParametersStem();
                newParameters.CopyFrom(parameters);
                break;
            case AcquisitionParametersTem:
                newParameters = new AcquisitionParametersTem();
                newParameters.CopyFrom(parameters);
                break;
            default:
                newParameters = null;
                break;
        }

        return newParameters;
    }

    /// <summary>
    /// Dispatches on the template's parameter type; a null or unrecognized object matches no case
    /// and nothing is cleared.
    /// </summary>
    private void ClearSomeParametersInTemplate(ITileSetTemplate template)
    {
        switch (true)
        {
            case true when IsEftemTemplate(template):
                ClearSomeParamsInTemplateEftem(template);
                break;
            case true when IsStemTemplate(template):
                ClearSomeParamsInTemplateStem(template);
                break;
            case true when IsTemTemplate(template):
                ClearSomeParamsInTemplateTem(template);
                break;
        }
    }

    /// <summary>
    /// Every TEM template loses focus, stage Z, focus points, tiling correction, alignment
    /// correction and the custom auto-function templates. Factory templates also lose camera and
    /// optics settings.
    /// </summary>
    private static void ClearSomeParamsInTemplateTem(ITileSetTemplate template)
    {
        var templateTem = ((AcquisitionParametersTem)template.PluginParametersObject);

        // stage
        templateTem.Focus = null;
        templateTem.StageZ = null;

        // auto focus params
        templateTem.FocusPoints = null;

        // tiling correction
        ResetTilingCorrectionParameters(templateTem);

        // acquisition metadata
        ResetAcquisitionMetadata(templateTem);

        ResetCustomAutoFunctionTemplates(templateTem);

        if (template.IsFactory)
        {
            // camera
            templateTem.CameraName = null;
            templateTem.Resolution = null;
            templateTem.CameraNoiseReduction = false;
            // Frames summed goes back to the class default instead of null, and defocus goes to 0.
            templateTem.CameraFramesSummed = AcquisitionParametersTem.CameraDefaultFramesSummed;
            templateTem.CameraElectronCounting = false;
            templateTem.CameraAlignIntegratedImage = false;

            //optics
            templateTem.Magnification = null;
            templateTem.MagnificationMode = null;
            templateTem.FocusMethod = FocusMethod.Fixed;
            templateTem.Defocus = 0;
            templateTem.IlluminatedArea = null;
            templateTem.Intensity = null;
            templateTem.SpotSize = null;
            templateTem.ProbeMode = null;
        }
    }

    /// <summary>
    /// Same always-cleared set as TEM. The factory reset has fewer camera fields, because noise
    /// reduction, frames summed and align-integrated-image are not reset here.
    /// </summary>
    private static void ClearSomeParamsInTemplateEftem(ITileSetTemplate template)
    {
        var templateEftem = ((AcquisitionParametersEftem)template.PluginParametersObject);

        // stage
        templateEftem.Focus = null;
        templateEftem.StageZ = null;

        // auto focus params
        templateEftem.FocusPoints = null;

        // tiling correction
        ResetTilingCorrectionParameters(templateEftem);

        // acquisition metadata
        ResetAcquisitionMetadata(templateEftem);

        ResetCustomAutoFunctionTemplates(templateEftem);

        if (template.IsFactory)
        {
            // camera
            templateEftem.CameraName = null;
            templateEftem.Resolution = null;
            templateEftem.CameraElectronCounting = false;

            //optics
            templateEftem.Magnification = null;
            templateEftem.MagnificationMode = null;
            templateEftem.FocusMethod = FocusMethod.Fixed;
            templateEftem.Defocus = 0;
            templateEftem.IlluminatedArea = null;
            templateEftem.Intensity = null;
            templateEftem.SpotSize = null;
            templateEftem.ProbeMode = null;
        }
    }

    /// <summary>
    /// STEM has no single focus value: scan rotation, intensity focus, objective focus and stage Z
    /// are cleared for every template.
    /// </summary>
    private static void ClearSomeParamsInTemplateStem(ITileSetTemplate template)
    {
        var templateStem = ((AcquisitionParametersStem)template.PluginParametersObject);

        // scan field settings
        templateStem.ScanRotation = null;
        templateStem.IntensityFocus = null;
        templateStem.ObjectiveFocus = null;
        templateStem.StageZ = null;

        // auto focus params
        templateStem.FocusPoints = null;

        // tiling correction
        ResetTilingCorrectionParameters(templateStem);

        // acquisition metadata
        ResetAcquisitionMetadata(templateStem);

        ResetCustomAutoFunctionTemplates(templateStem);

        // Only factory templates also drop scan field, magnification mode, optics, detector
        // defaults and the autofocus/auto-eucentric settings; focus method becomes Fixed.
        if (template.IsFactory)
        {
            // scan field settings
            templateStem.ScanFieldOfView = null;
            templateStem.StemMagnificationMode = null;
            templateStem.FocusMethod = FocusMethod.Fixed;

            //optics
            templateStem.SpotSize = null;
            templateStem.CameraLength = null;
            templateStem.BeamConvergenceAngle = null;
            templateStem.BeamConvergenceAngleRange = null;

            // detectors
            templateStem.DefaultDetectorContrast = null;
            templateStem.DefaultDetectorBrightness = null;
            // Empties the existing detector list in place rather than replacing it with a new one.
            templateStem.StemDetectorParameters.Clear();

            // autofocus and auto eucentric
            templateStem.AutoFocusFineSearchOnly = null;
            templateStem.AutoFocusCoarseStep = null;
            templateStem.AutoFocusFineStep = null;
            templateStem.AutoFocusNumberOfSteps = null;
            templateStem.AutoFocusDwellTime = null;
            templateStem.AutoEucentricEnabled = null;
        }
    }

    /// <summary>
    /// Acts only when the object also implements ITemAcquisitionParameters; otherwise it does
    /// nothing.
    /// </summary>
    private static void ResetAcquisitionMetadata(IAcquisitionParameters acqParams)
    {
        if (acqParams is ITemAcquisitionParameters tem) tem.AlignmentCorrection = null;
    }

    /// <summary>
    /// Both tiling-correction values go to null, not false, so the template stores no
    /// tiling-correction choice.
    /// </summary>
    private static void ResetTilingCorrectionParameters(ITemAcquisitionParameters parameters)
    {
        // tiling correction
        parameters.TilingCorrectionEnabled = null;
        parameters.UsedTilingCorrection = null;
    }
    
    /// <summary>
    /// Nulls the two custom settings but keeps the AutoFunctionTemplatesSettings container object
    /// itself.
    /// </summary>
    private static void ResetCustomAutoFunctionTemplates(IAutoFunctionsCommonLists acqParams)
    {
        acqParams.AutoFunctionTemplatesSettings.AutoEucentricTemplateSettings = null;
        acqParams.AutoFunctionTemplatesSettings.AutoFocusTemplateSettings = null;
    }

    /// <summary>
    /// Resets the layer's tiling recipe: origin from Length.Empty on both axes, column and row
    /// counts from TemAppSettings, and one overlap value used for both directions.
    /// </summary>
    private static void InitLayerTileRecipeParametersFromTemAppSettings(ITileLayer layer)
    {
        layer.Origin = new Position(Length.Empty, Length.Empty).ToPluginType();
        layer.Columns = TemAppSettings.DefaultColumns;
        layer.Rows = TemAppSettings.DefaultRows;
        layer.HorizontalOverlap = TemAppSettings.DefaultOverlap;
        layer.VerticalOverlap = TemAppSettings.DefaultOverlap;
    }

    #endregion
}
