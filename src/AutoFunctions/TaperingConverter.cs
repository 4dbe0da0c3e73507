/*
 * Converts each TaperWidth level into a relative taper size: 0 for None, then 0.125, 0.25, 0.5 and
 * 0.75, up to 1 for Max. MeasureShiftSettingsHelper uses it for RelativeTaperSize.
 */
using System.Collections.Generic;
using TaperWidth = Rendario.Applications.Common.Services.ImageFiltersSettings.TaperWidth;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public static class TaperingConverter
    {
        /// <summary>
        /// Dictionary storing top hat taper relative widths
        /// </summary>
        private static readonly Dictionary<TaperWidth, double> TaperWidthDictionary = new Dictionary<TaperWidth, double>
        {
            {TaperWidth.None, 0.0 },
            {TaperWidth.TooNarrow, 0.125 },
            {TaperWidth.Narrow, 0.25 },
            {TaperWidth.Medium, 0.5 },
            {TaperWidth.Large, 0.75 },
            {TaperWidth.Max, 1.0 }
        };

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for any TaperWidth value that is not
        /// in the table.
        /// </summary>
        public static double GetValue(TaperWidth taperWidth)
        {
            return TaperWidthDictionary[taperWidth];
        }
    }
}
