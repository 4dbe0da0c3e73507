/*
 * Holds the chosen templates for the three auto-functions (focus, eucentric and OptiStem), each of
 * which may be null, and serializes all three as DataMembers. Every setter raises PropertyChanged
 * without comparing values, so assigning the same template again still notifies listeners. Clone
 * copies each non-null slot through the template's own Clone, so the copies do not share parameter
 * objects, and it does not carry over event subscribers.
 */
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    [DataContract]
    public class AutoFunctionTemplatesSettings : IAutoFunctionTemplatesSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// A null slot means that no custom template is chosen, and AutoFunctionTemplateProvider
        /// then falls back to the defaults for the mode.
        /// </summary>
        [DataMember]
        private AutoFunctionTemplateSettings autoFocusTemplateSettings;

        [DataMember]
        private AutoFunctionTemplateSettings autoEucentricTemplateSettings;

        [DataMember]
        private AutoFunctionTemplateSettings optiStemTemplateSettings;

        public AutoFunctionTemplateSettings AutoFocusTemplateSettings
        {
            get => autoFocusTemplateSettings;
            set
            {
                autoFocusTemplateSettings = value;
                OnPropertyChanged();
            }
        }

        public AutoFunctionTemplateSettings AutoEucentricTemplateSettings
        {
            get => autoEucentricTemplateSettings;
            set
            {
                autoEucentricTemplateSettings = value;
                OnPropertyChanged();
            }
        }

        public AutoFunctionTemplateSettings OptiStemTemplateSettings
        {
            get => optiStemTemplateSettings;
            set
            {
                optiStemTemplateSettings = value;
                OnPropertyChanged();
            } 
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property setter, so the setters pass
        /// no argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) => 
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Slots that are null in the source stay null, and setting a slot on the fresh object
        /// raises PropertyChanged with no subscribers yet attached.
        /// </summary>
        public AutoFunctionTemplatesSettings Clone()
        {
            var newAutoFunctionTemplates = new AutoFunctionTemplatesSettings();

            if (AutoEucentricTemplateSettings != null)
                newAutoFunctionTemplates.AutoEucentricTemplateSettings = AutoEucentricTemplateSettings.Clone();

            if (AutoFocusTemplateSettings != null)
                newAutoFunctionTemplates.AutoFocusTemplateSettings = AutoFocusTemplateSettings.Clone();

            if (OptiStemTemplateSettings != null)
                newAutoFunctionTemplates.OptiStemTemplateSettings = OptiStemTemplateSettings.Clone();

            return newAutoFunctionTemplates;
        }
    }
}
