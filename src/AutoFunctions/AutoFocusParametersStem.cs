using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    /// <summary>
    /// Class <see cref="AutoFocusParametersStem"/> contains the STEM auto focus parameters and implements <see cref="IAutoFocusParametersStem"/> and <see cref="INotifyPropertyChanged"/>.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(DefaultAutoFocusParametersStem))]
    public class AutoFocusParametersStem : IAutoFocusParametersStem, INotifyPropertyChanged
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
        /// The nullable DataMember fields round-trip null, meaning not set.
        /// </summary>
        [DataMember]
        private bool? autoFocusFineSearchOnly;

        [DataMember]
        private double? autoFocusCoarseStep;

        [DataMember]
        private double? autoFocusFineStep;

        [DataMember]
        private int? autoFocusNumberOfSteps;

        [DataMember]
        private double? autoFocusDwellTime;

        #endregion

        #region constructors
        public AutoFocusParametersStem() { }
       
        /// <summary>
        /// This copies the values without raising notifications. A null afParams throws.
        /// </summary>
        public AutoFocusParametersStem(IAutoFocusParametersStem afParams)
        {
            autoFocusFineSearchOnly = afParams.AutoFocusFineSearchOnly;
            autoFocusCoarseStep = afParams.AutoFocusCoarseStep;
            autoFocusFineStep = afParams.AutoFocusFineStep;
            autoFocusNumberOfSteps = afParams.AutoFocusNumberOfSteps;
            autoFocusDwellTime = afParams.AutoFocusDwellTime;
        }


        #endregion

        #region properties from interface implementation
        public bool? AutoFocusFineSearchOnly
        {
            get { return autoFocusFineSearchOnly; }
            set
            {
                autoFocusFineSearchOnly = value;
                OnPropertyChanged();
            }
        }

        public double? AutoFocusCoarseStep
        {
            get { return autoFocusCoarseStep; }
            set
            {
                autoFocusCoarseStep = value;
                OnPropertyChanged();
            }
        }

        public double? AutoFocusFineStep
        {
            get { return autoFocusFineStep; }
            set
            {
                autoFocusFineStep = value;
                OnPropertyChanged();
            }
        }


        public int? AutoFocusNumberOfSteps
        {
            get { return autoFocusNumberOfSteps; }
            set
            {
                autoFocusNumberOfSteps = value;
                OnPropertyChanged();
            }
        }

        public double? AutoFocusDwellTime
        {
            get { return autoFocusDwellTime; }
            set
            {
                autoFocusDwellTime = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region additional properties

        /// <summary>
        /// Converts the property <see cref="AutoFocusCoarseStep"/> from metre into a <see cref="Length"/>. Accessing this property has the effect that
        /// <see cref="AutoFocusCoarseStep"/> is also returned as <see cref="Length"/> object. 
        /// </summary>
        public Length AutoFocusCoarseStepLength
        {
            // This throws while AutoFocusCoarseStep is null. The value is read as metres.
            get { return new Length(autoFocusCoarseStep.Value, LinearUnit.Meters); }
            set
            {
                // Only AutoFocusCoarseStepLength is notified, not AutoFocusCoarseStep.
                autoFocusCoarseStep = value.RawValue;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Converts the property <see cref="AutoFocusFineStep"/> from metre into a <see cref="Length"/>. Accessing this property has the effect that
        /// <see cref="AutoFocusFineStep"/> is also returned as <see cref="Length"/> object.
        /// </summary> 
        public Length AutoFocusFineStepLength
        {
            // This throws while AutoFocusFineStep is null. The value is read as metres.
            get { return new Length(autoFocusFineStep.Value, LinearUnit.Meters); }
            set
            {
                autoFocusFineStep = value.RawValue;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Converts <see cref="AutoFocusDwellTime"/> from seconds into a <see cref="Dwell"/>. Accessing this property has the effect that
        /// <see cref="AutoFocusDwellTime"/> is also returned as <see cref="Dwell"/>.
        /// </summary>
        /// <remarks>Could not have used the term Length, as it intersects with the previously defined term in the class</remarks>
        public Dwell AutoFocusDwellTimeDwell
        {
            // This throws while AutoFocusDwellTime is null. The stored double is read as seconds.
            get { return new Dwell(autoFocusDwellTime.Value, TimeUnit.Seconds); }
            set
            {
                // RawValue is stored as is. The getter assumes it is in seconds.
                autoFocusDwellTime = value.RawValue;
                OnPropertyChanged();
            }
        }

        /// <summary>
        ///  AutoFocusFineSearchOnly is a dubiously named feature. Invert its value and call it "IncludeCoarseSearch" to be more descriptive
        /// </summary>
        public bool IncludeCoarseSearch
        {
            // This is the inverse of AutoFocusFineSearchOnly. It throws while that value is null.
            get { return !autoFocusFineSearchOnly.Value; }
            set
            {
                // Setting this always leaves AutoFocusFineSearchOnly non-null. Only
                // IncludeCoarseSearch is notified.
                autoFocusFineSearchOnly = !value;
                OnPropertyChanged();
            }
        }

        #endregion
    }
}
