// Stand-in for the microscope application's common services (Rendario.Applications.Common.Services): presets, image filter and shift-measurement settings, reporting and image recoding.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Imaging;
using Rendario.SharedObjects;

namespace Rendario.Applications.Common.Services
{
    /// <summary>Calibrated offsets stored with a preset.</summary>
    [DataContract]
    public class DirectCalibrations
    {
        /// <summary>Image shift (m) of the preset.</summary>
        [DataMember] public SizeF ImageShift { get; set; }
    }

    /// <summary>A named microscope preset: optics and acquisition settings.</summary>
    [DataContract]
    [KnownType(typeof(StemMicroscopeSettings))]
    public class MicroscopeSettings
    {
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public Acquisition Acquisition { get; set; }
        [DataMember] public Optics Optics { get; set; }
        [DataMember] public DirectCalibrations DirectCalibrations { get; set; }

        public override string ToString() => DisplayName ?? base.ToString();
    }

    /// <summary>A STEM preset.</summary>
    [DataContract]
    public class StemMicroscopeSettings : MicroscopeSettings
    {
    }

    /// <summary>Where and how a preset stores its images.</summary>
    [DataContract]
    public class ImageStorageParameters
    {
        [DataMember] public string Folder { get; set; }
        [DataMember] public bool StoreImages { get; set; }
    }

    /// <summary>Keys of camera-specific preset entries.</summary>
    public static class PresetUtils
    {
        public const string ElectronCountingEnabled = "ElectronCountingEnabled";
    }

    /// <summary>A Gaussian band edge: radius (a wavelength or a relative frequency) and its sigma.</summary>
    public class BandPassFilter
    {
        public double Radius { get; set; }
        public double Sigma { get; set; }
    }

    /// <summary>Filters applied to images before shift measurement.</summary>
    public class ImageFiltersSettings
    {
        /// <summary>Width of the top-hat taper at the image border.</summary>
        public enum TaperWidth
        {
            None,
            TooNarrow,
            Narrow,
            Medium,
            Large,
            Max,
        }

        public bool RemoveXRays { get; set; }
        public bool SuppressPeakAtZero { get; set; }
        public bool AddHanningWindow { get; set; }
        public bool AddMedianFilter { get; set; }
        public bool AddMutualCorrelationFilter { get; set; }
        public TaperWidth Tapering { get; set; }

        /// <summary>Wavelengths (m) above which structure is suppressed.</summary>
        public BandPassFilter HighPassFilter { get; set; } = new BandPassFilter();

        /// <summary>Wavelengths (m) below which structure is suppressed.</summary>
        public BandPassFilter LowPassFilter { get; set; } = new BandPassFilter();
    }

    /// <summary>Settings of an image shift (cross-correlation) measurement.</summary>
    public class MeasureShiftSettings
    {
        public bool ApplyHanningWindow { get; set; }
        public double BandPassGaussianHighFrequency { get; set; } = 1.0;
        public double BandPassGaussianHighSigma { get; set; }
        public double BandPassGaussianLowFrequency { get; set; }
        public double BandPassGaussianLowSigma { get; set; }
        public bool ExcludePeakAtZero { get; set; }
        public double GaussianLaplacianScale { get; set; }
        public int MaximumImageSize { get; set; } = 1024;
        public int MedianFilterSize { get; set; }
        public bool PadToDoubleSize { get; set; }
        public double RelativeFrameSizeImage1 { get; set; }
        public double RelativeTaperSize { get; set; }
        public bool RemoveHotPixels { get; set; }
        public bool SuppressPeakAtZero { get; set; }
        public bool UseMutualCorrelation { get; set; }
    }

    /// <summary>Receives progress messages of a long task.</summary>
    public interface IReportingService
    {
        void Report(string message);
    }

    /// <summary>Hands each progress message to a callback.</summary>
    public class ReportingService : IReportingService
    {
        private readonly Action<string> report;

        public ReportingService(Action<string> report)
        {
            this.report = report ?? throw new ArgumentNullException(nameof(report));
        }

        public void Report(string message) => report(message);
    }

    /// <summary>Access to the instrument for tasks.</summary>
    public interface IMicroscopeService
    {
        IInstrument Instrument { get; }
    }

    /// <summary>
    /// Brings a camera image to the pixel format of the camera settings (integer pixels with the
    /// camera's bit depth); values outside the new range are clipped.
    /// </summary>
    public class RecodingService
    {
        private readonly Camera camera;

        public RecodingService(Camera camera)
        {
            this.camera = camera ?? throw new ArgumentNullException(nameof(camera));
        }

        public RawImage RecodeImage(RawImage image)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));
            int bits = camera.Bits == 8 || camera.Bits == 32 ? camera.Bits : 16;
            var descriptor = image.Descriptor;
            if (descriptor.Encoding != RawImage.Encoding.Real && descriptor.Bits == bits)
                return image;
            var recoded = new RawImage(image.Size, RawImage.Encoding.Integer, bits, RawImage.Access.ReadWrite);
            var values = image.ToDoubles();
            if (descriptor.Encoding == RawImage.Encoding.Real)
            {
                // Real images hold 0..1: scale to the integer range.
                double full = Math.Pow(2, bits) - 1;
                for (int i = 0; i < values.Length; i++)
                    values[i] *= full;
            }

            recoded.FromDoubles(values);
            return recoded;
        }
    }
}

