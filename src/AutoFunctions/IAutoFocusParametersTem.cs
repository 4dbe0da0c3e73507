/*
 * Autofocus settings for TEM: a target defocus, a focus adjustment method from the auto functions
 * data model, and optional stigmation and three-image steps. Only the image filtering flag is
 * non-nullable.
 */
using Rendario.Applications.AutoFunctions.Datamodel;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFocusParametersTem : INotifyPropertyChanged
    {
        public double? DesiredDefocus { get; set; }

        public double? IterateToDefocus { get; set; }

        public FocusAdjustmentMethod? AutoFocusFocusMethod { get; set; }

        public bool? UseAutoStigmate { get; set; }

        public bool? UseThreeImageMethod { get; set; }

        public bool UseImageFilteringForFocus { get; set; }
    }
}
