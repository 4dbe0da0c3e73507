// Stand-in for the microscope: the simulated specimen (a deterministic pattern in stage coordinates) and the image formation from it.
using System;

namespace Rendario.Applications.Common.Omp.Simulation
{
    /// <summary>
    /// The specimen in the simulated microscope: a grid (bars of a 400-mesh grid) carrying a film
    /// whose mass thickness varies on all length scales (value noise summed over octaves of 0.5 nm
    /// to 17 mm wavelength). All coordinates are stage coordinates in metres, so images of
    /// neighbouring areas overlap exactly where their fields overlap. The specimen surface is
    /// tilted slightly, so its eucentric height (and the focus) changes across the stage.
    /// </summary>
    public sealed class SpecimenModel
    {
        private const int OctaveCount = 26;
        private const double SmallestWavelength = 0.5e-9;

        /// <summary>Stage Z (m) at which the specimen point under the beam at X = Y = 0 is at eucentric height.</summary>
        public double EucentricHeight { get; set; } = 2.0e-6;

        /// <summary>Slope of the specimen surface along X (dZ/dX).</summary>
        public double SlopeX { get; set; } = 1.0e-3;

        /// <summary>Slope of the specimen surface along Y (dZ/dY).</summary>
        public double SlopeY { get; set; } = -0.5e-3;

        /// <summary>Objective focus (m) that images a specimen at eucentric height sharply.</summary>
        public double FocusOffset { get; set; } = 150e-9;

        /// <summary>Pitch of the grid bars (m).</summary>
        public double GridPitch { get; set; } = 62e-6;

        /// <summary>Width of the grid bars (m).</summary>
        public double GridBarWidth { get; set; } = 12e-6;

        /// <summary>Stage Z (m) that puts the specimen point at (x, y) at eucentric height.</summary>
        public double EucentricHeightAt(double x, double y) => EucentricHeight + SlopeX * x + SlopeY * y;

        /// <summary>
        /// Renders the mass thickness (about 0.1..0.9 on the film, 3 on the grid bars) of a
        /// w x h image. Pixel (col, row) shows the specimen point
        /// (x0 + col*ax + row*bx, y0 + col*ay + row*by). pixelSize and fieldSize (m) select the
        /// octaves that show; blurRadius (m) attenuates the fine ones (defocus).
        /// </summary>
        public double[] RenderMassThickness(int w, int h, double x0, double y0, double ax, double ay, double bx, double by,
            double pixelSize, double fieldSize, double blurRadius)
        {
            // Octave weights: an octave shows when its wavelength lies between 2 pixels and 8
            // fields, with soft edges (one octave wide) on a logarithmic scale.
            var weights = new double[OctaveCount];
            var attenuation = new double[OctaveCount];
            var inverseWavelength = new double[OctaveCount];
            double weightSum = 0;
            for (int k = 0; k < OctaveCount; k++)
            {
                double wavelength = SmallestWavelength * Math.Pow(2, k);
                double low = Math.Log(wavelength / (2 * pixelSize), 2);
                double high = Math.Log(8 * fieldSize / wavelength, 2);
                double weight = Smooth(low + 0.5) * Smooth(high + 0.5);
                weights[k] = weight;
                weightSum += weight;
                double blur = Math.PI * blurRadius / wavelength;
                attenuation[k] = Math.Exp(-blur * blur);
                inverseWavelength[k] = 1.0 / wavelength;
            }

            if (weightSum <= 0)
            {
                // A field far outside the octave range: keep the two nearest octaves.
                int nearest = (int)Math.Max(0, Math.Min(OctaveCount - 2, Math.Log(fieldSize / SmallestWavelength, 2)));
                weights[nearest] = weights[nearest + 1] = 1;
                weightSum = 2;
            }

            var amplitude = new double[OctaveCount];
            for (int k = 0; k < OctaveCount; k++)
                amplitude[k] = weights[k] * attenuation[k] / weightSum;

            // Grid bars: soft edges as wide as a pixel or the blur, whichever is larger.
            double edge = Math.Max(pixelSize, blurRadius);
            var result = new double[w * h];
            System.Threading.Tasks.Parallel.For(0, h, row =>
            {
                for (int col = 0; col < w; col++)
                {
                    double x = x0 + col * ax + row * bx;
                    double y = y0 + col * ay + row * by;
                    double sum = 0;
                    for (int k = 0; k < OctaveCount; k++)
                    {
                        if (amplitude[k] < 1e-4)
                            continue;
                        sum += amplitude[k] * (2 * Noise(x * inverseWavelength[k], y * inverseWavelength[k], k) - 1);
                    }

                    double film = 0.5 + 0.8 * sum;
                    double bar = Math.Max(BarCoverage(x, edge), BarCoverage(y, edge));
                    result[row * w + col] = film + bar * (3.0 - film);
                }
            });

            return result;
        }

        private double BarCoverage(double coordinate, double edge)
        {
            // Distance from the centre line of the nearest bar; the bars lie half a pitch away
            // from the stage origin, so X = Y = 0 is the middle of a grid square.
            double t = coordinate / GridPitch + 0.5;
            double distance = Math.Abs(t - Math.Round(t)) * GridPitch;
            double half = GridBarWidth / 2;
            return Smooth((half - distance) / edge + 0.5);
        }

        /// <summary>0 below 0, 1 above 1, smooth in between.</summary>
        private static double Smooth(double t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            return t * t * (3 - 2 * t);
        }

        /// <summary>Value noise in [0, 1): smooth interpolation of hashed lattice values.</summary>
        private static double Noise(double x, double y, int octave)
        {
            double fx = Math.Floor(x);
            double fy = Math.Floor(y);
            long ix = (long)fx;
            long iy = (long)fy;
            double tx = x - fx;
            double ty = y - fy;
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            double v00 = Lattice(ix, iy, octave);
            double v10 = Lattice(ix + 1, iy, octave);
            double v01 = Lattice(ix, iy + 1, octave);
            double v11 = Lattice(ix + 1, iy + 1, octave);
            double top = v00 + (v10 - v00) * tx;
            double bottom = v01 + (v11 - v01) * tx;
            return top + (bottom - top) * ty;
        }

        private static double Lattice(long ix, long iy, int octave)
        {
            unchecked
            {
                ulong h = (ulong)ix * 0x9E3779B97F4A7C15UL ^ (ulong)iy * 0xC2B2AE3D27D4EB4FUL ^ (ulong)(octave + 1) * 0x165667B19E3779F9UL;
                h ^= h >> 33;
                h *= 0xFF51AFD7ED558CCDUL;
                h ^= h >> 33;
                h *= 0xC4CEB9FE1A85EC53UL;
                h ^= h >> 33;
                return (h >> 11) * (1.0 / (1UL << 53));
            }
        }
    }
}
