/*
 * Picks the colour for a detector's field-of-view rectangle from the detector's name. It uses a
 * fixed name-to-colour table and tries an exact name first, then a table key contained in the
 * name. When nothing matches, or for null, it falls back to the offline camera colour.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Merges the currently known detectors with camera properties.
    /// </summary>
    internal class DetectorAttributes
    {
        public DetectorAttributes()
        {
            // Keys are the names below except "Ceta", a literal that differs from CameraNameCeta,
            // so names without an entry reach a colour only through the substring search.
            mapDetectorToColorFov = new Dictionary<string, Color>
            {
                { CameraNameOffline, Color.LightCyan },
                { CameraNameFalcon,  Color.Aqua },
                { "Ceta",            Color.LightSkyBlue},
                { CameraNameOrius,   Color.Orange },
                { StemDetector ,     Color.Cyan },
            };
        }

        /// <summary>
        /// Thread safety: This method can be called only from the main thread.
        /// </summary>
        public Color GetRelatedFovRectColor(string detectorName)
        {
            if (detectorName == null) 
                return mapDetectorToColorFov[CameraNameOffline];

            string key;
            // The exact match uses ordinal, case-sensitive string equality.
            key = mapDetectorToColorFov.Keys.FirstOrDefault(detectorName.Equals);
            if (key != null) 
                return mapDetectorToColorFov[key];

            // Virtual offline detector can have different names 
            key = mapDetectorToColorFov.Keys
                                       .FirstOrDefault(k => detectorName.IndexOf(k, System.StringComparison.InvariantCultureIgnoreCase) > 0);
            // Example: "BM-Ceta" has no exact entry but contains "Ceta" at index 3, so it gets
            // LightSkyBlue. A name matching nothing gets LightCyan.
            return key != null 
                       ? mapDetectorToColorFov[key] 
                       : mapDetectorToColorFov[CameraNameOffline];
        }

        public static string CameraNameOffline => "BM Camera";
        public static string CameraNameFalcon => "BM-Falcon";
        public static string CameraNameCeta => "BM-Ceta";
        public static string CameraNameCetaF => "BM-CetaF";
        public static string CameraNameOrius => "Orius";
        public static string StemDetector => "STEM";

        /// <summary>
        /// These repeat the map's colours for the same names. ColorInvalid has no map entry, so
        /// GetRelatedFovRectColor never returns it.
        /// </summary>
        public static Color ColorOffline => Color.LightCyan;
        public static Color ColorFalcon => Color.Aqua;
        public static Color ColorCeta => Color.LightSkyBlue;
        public static Color ColorOrius => Color.Orange;
        public static Color ColorInvalid => Color.Red;
        public static Color ColorStemDetector => Color.Cyan;
       

        private readonly Dictionary<string, Color> mapDetectorToColorFov;
    }

}
