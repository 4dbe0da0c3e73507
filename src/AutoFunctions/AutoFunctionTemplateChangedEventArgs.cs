using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    /// <summary>
    /// If the Auto Function Template Settings changes then pass back the changes to the registered events.
    /// </summary>
    public class AutoFunctionTemplateChangedEventArgs : EventArgs
    {
        public AutoFunctionTemplateSettings AutoFunctionTemplateSettings { get; }

        /// <summary>
        /// Carries the settings as given, including null.
        /// </summary>
        public AutoFunctionTemplateChangedEventArgs(AutoFunctionTemplateSettings autoFunctionTemplateSettings)
        {
            AutoFunctionTemplateSettings = autoFunctionTemplateSettings;
        }
    }
}
