/*
 * Named precision constants for deflector, field of view, stage position jitter, shift, rotation
 * and magnification. ToBeDefined repeats 1e-12.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    internal static class Precisions
    {
        public const float Deflector = 1e-8f;
        public const double FieldOfView = 1e-12;
        public const double StagePositionJitter = 5e-8;
        public const double ShiftAccuracy = 1e-12;
        public const double RotationalAccuracy = 0.001;
        public const int NominalMagnification = 1;
        public const double ToBeDefined = 1e-12;
    }
}
