/*
 * Holds the settings for an automatic eucentric-height run as state that can be serialized and
 * bound to a view. Each setter writes its backing field and then raises PropertyChanged under its
 * own name only. So a view bound to a wrapper such as FinalStageAngleDegrees is not told when
 * FinalStageAngle changes, and the reverse holds too. The nullable fields let an unset value be
 * told apart from zero, but the degree and Length wrappers need a value to be present.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    /// <summary>
    /// IsReference keeps shared instances shared through serialization. KnownType lets a
    /// DefaultAutoEucentricParameters instance be serialized where this type is declared.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(DefaultAutoEucentricParameters))]
    public class AutoEucentricParameters : IAutoEucentricParameters, INotifyPropertyChanged
    {
        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region fields

        [DataMember]
        private double? finalStageAngle;

        [DataMember]
        private int? maximumIterations;

        [DataMember]
        private double? minimumCrossCorrelationQuality;

        [DataMember]
        private double? maximumZMoveDeviationFromExpectation;

        [DataMember]
        private bool useImageFilteringForEucentric;

        #endregion

        #region constructors

        public AutoEucentricParameters() { }
        /// <summary>
        /// Copies all five values from any implementation; a null source throws
        /// NullReferenceException.
        /// </summary>
        public AutoEucentricParameters(IAutoEucentricParameters aeParams)
        {
            this.finalStageAngle = aeParams.FinalStageAngle;
            this.maximumIterations = aeParams.MaximumIterations;
            this.minimumCrossCorrelationQuality = aeParams.MinimumCrossCorrelationQuality;
            this.maximumZMoveDeviationFromExpectation = aeParams.MaximumZMoveDeviationFromExpectation;
            this.useImageFilteringForEucentric = aeParams.UseImageFilteringForEucentric;
        }
        #endregion

        #region properties from interface implementation

        public double? FinalStageAngle
        {
            get { return finalStageAngle; }
            set
            {
                finalStageAngle = value;
                OnPropertyChanged();
            }
        }

        public int? MaximumIterations
        {
            get { return maximumIterations; }
            set
            {
                maximumIterations = value;
                OnPropertyChanged();
            }
        }

        public double? MinimumCrossCorrelationQuality
        {
            get { return minimumCrossCorrelationQuality; }
            set
            {
                minimumCrossCorrelationQuality = value;
                OnPropertyChanged();
            }
        }

        public double? MaximumZMoveDeviationFromExpectation
        {
            get { return maximumZMoveDeviationFromExpectation; }
            set
            {
                maximumZMoveDeviationFromExpectation = value;
                OnPropertyChanged();
            }
        }
        #endregion


        #region additional properties

        /// <summary>
        /// Converts the property <see cref="FinalStageAngle"/> from radian to Degrees. Accessing this property has the effect that
        /// <see cref="FinalStageAngle"/> is also returned in degrees.
        /// </summary>
        public double FinalStageAngleDegrees
        {
            // The field holds radians, and reading it while unset throws InvalidOperationException
            // from Nullable.Value. Example: π/2 rad gives 90°.
            get { return finalStageAngle.Value * 180.0 / System.Math.PI; }
            set
            {
                // Converts back to radians, so 45° stores about 0.7854, and raises the change
                // under this property's name only.
                finalStageAngle = value * System.Math.PI / 180.0;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Converts the property <see cref="MaximumZMoveDeviationFromExpectation"/> from metre into a <see cref="Length"/>. Accessing this property has the effect that
        /// <see cref="MaximumZMoveDeviationFromExpectation"/> is also returned as <see cref="Length"/> object. 
        /// </summary>
        public Length MaximumZHeightDeviation
        {
            // Wraps the stored number as metres; like the angle, reading it while unset throws.
            get { return new Length(maximumZMoveDeviationFromExpectation.Value, LinearUnit.Meters); }
            set
            {
                // Stores the Length's RawValue as it is, with no unit conversion, and the getter
                // reads that number back as metres.
                maximumZMoveDeviationFromExpectation = value.RawValue;
                OnPropertyChanged();
            }
        }

        public bool UseImageFilteringForEucentric
        {
            get { return useImageFilteringForEucentric; }
            set
            {
                useImageFilteringForEucentric = value;
                OnPropertyChanged();
            }
        }
        #endregion
    }
}
