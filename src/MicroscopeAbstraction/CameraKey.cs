/*
 * Immutable key that identifies a camera by name and camera type, with value equality so two
 * separately built keys for the same camera match in dictionaries and sets.
 */
using System.Diagnostics;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    [DebuggerDisplay(@"\{ CameraName = {CameraName}, CameraType = {CameraType} }")]
    public sealed class CameraKey
    {
        public CameraKey(string cameraName, CameraType cameraType)
        {
            CameraName = cameraName;
            CameraType = cameraType;
        }

        public override bool Equals(object value)
        {
            var cameraKey = value as CameraKey;
            return cameraKey != null &&
                (CameraName == cameraKey.CameraName) &&
                (CameraType == cameraKey.CameraType);
        }

        /// <summary>
        /// Summing the two hashes keeps equal keys on equal hashes, because Equals compares exactly
        /// these two values.
        /// </summary>
        public override int GetHashCode() => CameraName.GetHashCode() + CameraType.GetHashCode();

        public override string ToString() => $"{{ CameraName = {CameraName}, CameraType = {CameraType} }}";

        public string CameraName { get; }

        public CameraType CameraType { get; }
    }

}
