using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Auto function templates are kept separately for each of the three instrument modes, with one
    /// property per mode.
    /// </summary>
    public interface ITemAutoFunctionsTemplatesSettings
    {
        /// <summary>
        /// Gets or sets the recently used settings for auto functions in tem mode
        /// </summary>
        AutoFunctionTemplatesSettings AutoFunctionTemplatesSettingsTem { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for auto functions in eftem mode
        /// </summary>
        AutoFunctionTemplatesSettings AutoFunctionTemplatesSettingsEftem { get; set; }

        /// <summary>
        /// Gets or sets the recently used settings for auto functions in stem mode
        /// </summary>
        AutoFunctionTemplatesSettings AutoFunctionTemplatesSettingsStem { get; set; }
    }
}
