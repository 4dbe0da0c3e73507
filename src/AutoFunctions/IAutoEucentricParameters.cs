/*
 * Tunable settings for the eucentric auto function. Nullable members let a value stay unset, and
 * changes are announced through INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoEucentricParameters : INotifyPropertyChanged
    {
        public double? FinalStageAngle { get; set; }

        public int? MaximumIterations { get; set; }
         
        public double? MinimumCrossCorrelationQuality { get; set; }


        public double? MaximumZMoveDeviationFromExpectation { get; set; }

        public bool UseImageFilteringForEucentric { get; set; }
    }
}
