/*
 * Holds one template setting for each auto function kind (focus, eucentric and OptiSTEM). Clone
 * returns the concrete AutoFunctionTemplatesSettings type rather than the interface.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunctionTemplatesSettings : INotifyPropertyChanged
    {
        AutoFunctionTemplateSettings AutoFocusTemplateSettings { get; set; }
        AutoFunctionTemplateSettings AutoEucentricTemplateSettings { get; set; }
        AutoFunctionTemplateSettings OptiStemTemplateSettings { get; set; }

        AutoFunctionTemplatesSettings Clone();
    }
}
