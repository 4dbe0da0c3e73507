/*
 * Pairs a shared definition with its own settings and passes any settings change on as a change of
 * Settings. Only the settings are serialized. After deserialization the definition is found again
 * through the Guid that the constructor writes into the settings.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    /// <summary>
    /// An instance of this class is used to define AutoFunctions, which occur in Perseus.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(AutoFunctionDefinition))]
    [KnownType(typeof(AutoFunctionSettings))]
    public class AutoFunction : IAutoFunction, INotifyPropertyChanged
    {
        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region public fields/properties

        public IAutoFunctionDefinition Definition { get; private set; }
        [DataMember]
        public IAutoFunctionSettings Settings { get; private set; }

        #endregion

        #region constructors

        public AutoFunction(IAutoFunctionDefinition definition, IAutoFunctionSettings settings)
        {
            Definition = definition;
            Settings = settings;
            // Writing the definition's Guid here is what lets OnDeserialized look the definition
            // up again.
            Settings.AutoFunctionDefinitionGuid = definition.Guid;
            Settings.PropertyChanged += Settings_PropertyChanged;
        }

        #endregion

        public IAutoFunction Clone()
        {
            // The definition is shared, not copied; only the settings are cloned, and the new
            // instance subscribes to the clone's events.
            return new AutoFunction(Definition, Settings.Clone());
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // The data contract serializer does not run the constructor, so the definition and the
            // event subscription are restored here. An unknown Guid leaves Definition null.
            Definition = AutoFunctionHelper.GetAutoFunctionDefinitionByGuid(Settings.AutoFunctionDefinitionGuid);
            Settings.PropertyChanged += Settings_PropertyChanged;
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(Settings));
        }
    }
}
