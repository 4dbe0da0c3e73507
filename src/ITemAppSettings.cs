using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Maps.Plugins.Interfaces;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Per-mode memory of recent settings. TEM, EFTEM and STEM are stored separately, so code that
    /// writes a value must pick the property for the active mode. STEM auto focus uses its own
    /// parameter type, AutoFocusParametersStem.
    /// </summary>
    public interface ITemAppSettings : ITemHistogramSettings, INotifyPropertyChanged, ITemAutoFunctionsTemplatesSettings
    {
        /// <summary>
        /// Gets or sets the recently used settings for snapshot in EFTEM mode
        /// </summary>
        AcquisitionParametersEftem SnapshotEftemAcquisitionParameters { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for snapshot in STEM mode
        /// </summary>
        AcquisitionParametersStem SnapshotStemAcquisitionParameters { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for snapshot in TEM mode
        /// </summary>
        AcquisitionParametersTem SnapshotAcquisitionParameters { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for auto eucentric in tem mode
        /// </summary>
        AutoEucentricParameters DefaultAutoEucentricParametersTem { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for auto eucentric in eftem mode
        /// </summary>
        AutoEucentricParameters DefaultAutoEucentricParametersEftem { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for auto eucentric in stem mode
        /// </summary>
        AutoEucentricParameters DefaultAutoEucentricParametersStem { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for auto focus in tem mode
        /// </summary>
        AutoFocusParameters DefaultAutoFocusParametersTem { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for auto focus in eftem mode
        /// </summary>
        AutoFocusParameters DefaultAutoFocusParametersEftem { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for auto focus in stem mode
        /// </summary>
        AutoFocusParametersStem DefaultAutoFocusParametersStem { get; set; }
    }
}
