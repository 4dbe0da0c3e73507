using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Rendario.Applications.AutoFunctions.Datamodel;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    /// <summary>
    /// Class <see cref="AutoFocusParameters"/> contains the auto focus parameters and implements <see cref="IAutoFocusParametersTem"/> and <see cref="INotifyPropertyChanged"/>.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(DefaultAutoFocusParameters))]
    public class AutoFocusParameters : IAutoFocusParametersTem, INotifyPropertyChanged
    {
        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region fields

        /// <summary>
        /// Every DataMember field keeps its nullable type, so an absent value survives a save and
        /// load round-trip as null.
        /// </summary>
        [DataMember]
        private double? desiredDefocus;

        [DataMember]
        private double? iterateToDefocus;

        [DataMember]
        private FocusAdjustmentMethod? autoFocusFocusMethod;

        [DataMember]
        private bool? useAutoStigmate;

        [DataMember]
        private bool? useThreeImageMethod;

        [DataMember]
        private bool useImageFilteringForFocus;

        #endregion

        #region constructors

        public AutoFocusParameters() { }


        /// <summary>
        /// This copies the values from any IAutoFocusParametersTem without raising notifications. A
        /// null afParams throws.
        /// </summary>
        public AutoFocusParameters(IAutoFocusParametersTem afParams)
        {
            this.desiredDefocus = afParams.DesiredDefocus;
            this.iterateToDefocus = afParams.IterateToDefocus;
            this.autoFocusFocusMethod = afParams.AutoFocusFocusMethod;
            this.useAutoStigmate = afParams.UseAutoStigmate;
            this.useThreeImageMethod = afParams.UseThreeImageMethod;
            this.useImageFilteringForFocus = afParams.UseImageFilteringForFocus;
        }

        #endregion

        #region properties from interface implementation

        public double? DesiredDefocus
        {
            get { return desiredDefocus; }
            set
            {
                desiredDefocus = value;
                OnPropertyChanged();
            }
        }

        public double? IterateToDefocus
        {
            get { return iterateToDefocus; }
            set
            {
                iterateToDefocus = value;
                OnPropertyChanged();
            }
        }

        public FocusAdjustmentMethod? AutoFocusFocusMethod
        {
            get { return autoFocusFocusMethod; }
            set
            {
                autoFocusFocusMethod = value;
                OnPropertyChanged();
            }
        }

        public bool? UseAutoStigmate
        {
            get { return useAutoStigmate; }
            set
            {
                useAutoStigmate = value;
                OnPropertyChanged();
            }
        }

        public bool? UseThreeImageMethod
        {
            get { return useThreeImageMethod; }
            set
            {
                useThreeImageMethod = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region additional properties

        /// <summary>
        /// Converts the property <see cref="DesiredDefocus"/>  into a <see cref="Length"/>. Accessing this property has the effect that
        /// <see cref="DesiredDefocus"/> is also returned as <see cref="Length"/> object. Can be useful for UI.
        /// </summary>
        public Length DesiredDefocusLength
        {
            // This throws InvalidOperationException while DesiredDefocus is null. The raw double
            // is treated as metres.
            get { return new Length(desiredDefocus.Value, LinearUnit.Meters); }
            set
            {
                // The setter notifies only DesiredDefocusLength, so bindings to DesiredDefocus are
                // not refreshed.
                desiredDefocus = value.RawValue;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Converts the property <see cref="IterateToDefocus"/> into a <see cref="Length"/>. Accessing this property has the effect that
        /// <see cref="IterateToDefocus"/> is also returned as <see cref="Length"/> object. Can be useful for UI.
        /// </summary>
        public Length IterateToDefocusLength
        {
            // Like DesiredDefocusLength, this needs IterateToDefocus to be set first, and reads it
            // as metres.
            get { return new Length(iterateToDefocus.Value, LinearUnit.Meters); }
            set
            {
                // Stores RawValue, and notifies only IterateToDefocusLength.
                iterateToDefocus = value.RawValue;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Turns on/off the filtering of the image files used for focus.
        /// </summary>
        public bool UseImageFilteringForFocus
        {
            get { return useImageFilteringForFocus; }
            set
            {
                useImageFilteringForFocus = value;
                OnPropertyChanged();
            }
        }
        #endregion
    }
}
