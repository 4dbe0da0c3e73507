/*
 * Autofocus settings for STEM, each nullable so it can be left unset, with change notification
 * through INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFocusParametersStem : INotifyPropertyChanged

    {
        public bool? AutoFocusFineSearchOnly { get; set; }

        public double? AutoFocusCoarseStep { get; set; }

        public double? AutoFocusFineStep { get; set; }

        public int? AutoFocusNumberOfSteps { get; set; }

        public double? AutoFocusDwellTime { get; set; }
    }
}
