using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IFocusCalculator
    {
        /// <summary>
        /// Implementations report invalid focus points, for example too few to interpolate.
        /// </summary>
        void ValidateFocusPoints(IReadOnlyList<FocusPoint> focusPoints);

        /// <summary>
        /// Calculates mean focus operator (OL or Obj) and residual - difference between interpolated and measured value
        /// </summary>
        /// <returns>Tuple consists of operator value and residual</returns>
        Tuple<double, double> CalculateFocusForPosition(IReadOnlyList<FocusPoint> focusPoints, Position position);
    }
}
