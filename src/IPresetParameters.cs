namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Tags a parameter set with the kind of preset it belongs to.
    /// </summary>
    public interface IPresetParameters
    {
        /// <summary>
        /// Gets or sets the kind of preset parameters
        /// </summary>
        PresetType PresetType { get; set; }
    }
}
