// Stand-in for the microscope's control interface: factories, value classes, exceptions and event arguments of Rendario.Applications.Common.Omp.*.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using Rendario.Applications.Common.Omp.Simulation;
using Rendario.Applications.Common.Types;
using Rendario.Common.Metadata.Interfaces;
using Rendario.Imaging;
using Rendario.SharedObjects;

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>Keeps the instrument the application currently works with.</summary>
    public static class OmpFactory
    {
        private static readonly object Sync = new object();
        private static IInstrument instrument;

        /// <summary>Name of the control library to load (kept; the simulator is always used).</summary>
        public static string OmpAssemblyName { get; set; }

        /// <summary>The current instrument; created on first use when none was set.</summary>
        public static IInstrument Instrument
        {
            get
            {
                lock (Sync)
                {
                    return instrument ?? (instrument = new SimulatedInstrument());
                }
            }
        }

        public static bool IsInstrumentCreated
        {
            get
            {
                lock (Sync)
                {
                    return instrument != null;
                }
            }
        }

        /// <summary>Makes the given instrument the current one (null clears it).</summary>
        public static void SetInstrument(IInstrument value)
        {
            lock (Sync)
            {
                instrument = value;
            }
        }

        /// <summary>Disposes the current instrument and forgets it.</summary>
        public static void DisposeInstrument()
        {
            IInstrument old;
            lock (Sync)
            {
                old = instrument;
                instrument = null;
            }

            old?.Dispose();
        }
    }

    /// <summary>An acquired image with its metadata.</summary>
    public class RawImageResult : IDisposable
    {
        public RawImage RawImage { get; set; }

        public IMetadata Metadata { get; set; }

        public void Dispose()
        {
            // The image may still be used by the caller after the result is disposed (it is handed
            // on), so only the reference is dropped.
        }
    }

    /// <summary>A column operating mode.</summary>
    public class ColumnMode : IColumnMode
    {
        public ColumnOperatingMode ColumnOperatingMode { get; set; }
        public ObjectiveLensMode ObjectiveLensMode { get; set; }
        public ProjectorMode ProjectorMode { get; set; }
        public ProbeMode? ProbeMode { get; set; }
        public IlluminationMode? IlluminationMode { get; set; }
        public IlluminationProbeSubMode? IlluminationProbeSubMode { get; set; }
        public bool Eftem { get; set; }

        public override string ToString() =>
            $"{ColumnOperatingMode}, {ObjectiveLensMode}, {ProjectorMode}, {ProbeMode}, {IlluminationMode}, {IlluminationProbeSubMode}, Eftem={Eftem}";
    }

    /// <summary>Smallest and largest STEM full scan field of view (metres).</summary>
    public class FullScanFieldOfViewRange
    {
        public FullScanFieldOfViewRange(Vector minimum, Vector maximum)
        {
            MinimumFieldOfViewAsVector = minimum;
            MaximumFieldOfViewAsVector = maximum;
        }

        public Vector MinimumFieldOfViewAsVector { get; }

        public Vector MaximumFieldOfViewAsVector { get; }
    }

    /// <summary>Parameters of one STEM raster scan.</summary>
    public class RasterScanParams : IRasterScanParams
    {
        public RasterScanParams(double dwellTime, int binning, RasterScanImageSize imageSize,
            RectangleF? reducedArea = null,
            IReadOnlyDictionary<string, IReadOnlyCollection<string>> scanParameters = null)
        {
            if (dwellTime <= 0)
                throw new ArgumentOutOfRangeException(nameof(dwellTime), dwellTime, "The dwell time must be positive.");
            if (binning <= 0)
                throw new ArgumentOutOfRangeException(nameof(binning), binning, "The binning must be positive.");
            DwellTime = dwellTime;
            Binning = binning;
            ImageSize = imageSize;
            ReducedArea = reducedArea;
            ScanParameters = scanParameters;
        }

        public double DwellTime { get; }
        public int Binning { get; }
        public RasterScanImageSize ImageSize { get; }
        public RectangleF? ReducedArea { get; }
        public IReadOnlyDictionary<string, IReadOnlyCollection<string>> ScanParameters { get; }
    }

    /// <summary>Settings of one scanning detector for a scan.</summary>
    [DataContract]
    public class ScanningDetector : IScanningDetector
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public ScanningDetectorType DetectorType { get; set; }
        [DataMember] public double? Gain { get; set; }
        [DataMember] public double? Offset { get; set; }
        [DataMember] public bool Inserted { get; set; }
    }

    /// <summary>A camera with the parameters to acquire with.</summary>
    public class CameraSetting : ICameraSetting
    {
        public CameraSetting(ICameraDetector detector, ICameraAcqParams acqParams)
        {
            Detector = detector ?? throw new ArgumentNullException(nameof(detector));
            AcqParams = acqParams ?? throw new ArgumentNullException(nameof(acqParams));
        }

        public ICameraDetector Detector { get; }

        public ICameraAcqParams AcqParams { get; }

        public Acquisition ToSharedAcquisition()
        {
            var binning = AcqParams.Readout.Binning;
            var acquisition = new Acquisition();
            acquisition.Camera.Name = Detector.Name;
            acquisition.Camera.ExposureTime = AcqParams.Exposure.ExposureTime;
            acquisition.Camera.Binning = new Point(binning?.X ?? 1, binning?.Y ?? 1);
            acquisition.Camera.ReadoutArea = AcqParams.Readout.Area;
            acquisition.Camera.Bits = 16;
            var area = AcqParams.Readout.Area;
            acquisition.ScanSettings.Resolution = new Size(area.Width, area.Height);
            var specific = new Dictionary<string, object>();
            if (AcqParams is ICetaAcqParams ceta)
            {
                specific["CetaNoiseReductionEnabled"] = ceta.NoiseReduction;
                specific["CetaFramesSummed"] = ceta.FramesSummed;
            }

            if (AcqParams is ICountingParams counting)
            {
                specific["ElectronCountingEnabled"] = counting.ElectronCounting;
                specific["AlignIntegratedImageEnabled"] = counting.AlignIntegratedImage;
            }

            acquisition.Camera.CameraSpecificInput = specific;
            return acquisition;
        }
    }

    /// <summary>Names of the standard STEM detectors.</summary>
    public static class OmpStemDetectorNameHelper
    {
        public const string HAADF = "HAADF";
        public const string DFS = "DF-S";
        public const string BFS = "BF-S";
        public const string BS = "BS";
    }

    /// <summary>Arguments of ApertureMechanismStateChanged.</summary>
    public class ApertureMechanismStateChangedEventArgs : EventArgs
    {
        public ApertureMechanismStateChangedEventArgs(ApertureMechanismId mechanismId, ApertureMechanismState state)
        {
            MechanismId = mechanismId;
            State = state;
        }

        public ApertureMechanismId MechanismId { get; }

        public ApertureMechanismState State { get; }
    }

    /// <summary>Any failure of the microscope.</summary>
    public class MicroscopeException : Exception
    {
        public MicroscopeException()
        {
        }

        public MicroscopeException(string message) : base(message)
        {
        }

        public MicroscopeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>An image acquisition failed.</summary>
    public class AcquisitionException : MicroscopeException
    {
        public AcquisitionException()
        {
        }

        public AcquisitionException(string message) : base(message)
        {
        }

        public AcquisitionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A column operation failed.</summary>
    public class ColumnException : MicroscopeException
    {
        public ColumnException()
        {
        }

        public ColumnException(string message) : base(message)
        {
        }
    }

    /// <summary>A TEM camera is in a state that does not allow the acquisition.</summary>
    public class TEMCameraException : AcquisitionException
    {
        public TEMCameraException()
        {
        }

        public TEMCameraException(string message) : base(message)
        {
        }
    }

    /// <summary>An aperture mechanism operation failed.</summary>
    public class ApertureMechanismException : MicroscopeException
    {
        public ApertureMechanismException()
        {
        }

        public ApertureMechanismException(string message) : base(message)
        {
        }
    }

    /// <summary>How the exposure of a (dose-fractionated) movie is split into fractions.</summary>
    [DataContract]
    [KnownType(typeof(EquidistantFractionation))]
    [KnownType(typeof(VaridistantFractionation))]
    public class DoseFractionDefinition
    {
        [DataMember] public int NumberOfFractions { get; set; }
    }

    /// <summary>Fractions of equal length.</summary>
    [DataContract]
    public class EquidistantFractionation : DoseFractionDefinition
    {
        [DataMember] public double FractionDuration { get; set; }
    }

    /// <summary>Fractions of individual lengths (given as frame ranges).</summary>
    [DataContract]
    public class VaridistantFractionation : DoseFractionDefinition
    {
        [DataMember] public List<int> FrameCounts { get; set; } = new List<int>();
    }
}

namespace Rendario.Applications.Common.Omp.Interface.HelperClasses
{
    /// <summary>
    /// Conversions between the user's detector brightness/contrast (0..1) and the detector's
    /// offset (-100..100) and gain (0..100), and between a STEM resolution and its binning of the
    /// full 4096-pixel scan.
    /// </summary>
    public static class Conversions
    {
        /// <summary>Pixels per side of the unbinned STEM scan.</summary>
        public const int FullScanPixels = 4096;

        public static Size GetSTEMBinning(Size resolution)
        {
            int side = Math.Max(resolution.Width, resolution.Height);
            if (side <= 0)
                throw new ArgumentOutOfRangeException(nameof(resolution), resolution, "The resolution must be positive.");
            int binning = Math.Max(1, FullScanPixels / side);
            return new Size(binning, binning);
        }

        public static double ToContrast(IScanningDetector detector) =>
            ToContrast(detector, GainOf(detector));

        public static double ToContrast(IScanningDetector detector, double gain) =>
            Clamp(gain / 100.0, 0.0, 1.0);

        public static double ToGain(IScanningDetector detector, double contrast) =>
            Clamp(contrast, 0.0, 1.0) * 100.0;

        public static double ToBrightness(IScanningDetector detector) =>
            ToBrightness(detector, OffsetOf(detector));

        public static double ToBrightness(IScanningDetector detector, double offset) =>
            Clamp((offset + 100.0) / 200.0, 0.0, 1.0);

        public static double ToOffset(IScanningDetector detector, double brightness) =>
            Clamp(brightness, 0.0, 1.0) * 200.0 - 100.0;

        private static double GainOf(IScanningDetector detector)
        {
            switch (detector)
            {
                case IStemDetector stem: return stem.Gain;
                case ScanningDetector settings: return settings.Gain ?? 50.0;
                case null: throw new ArgumentNullException(nameof(detector));
                default: return 50.0;
            }
        }

        private static double OffsetOf(IScanningDetector detector)
        {
            switch (detector)
            {
                case IStemDetector stem: return stem.Offset;
                case ScanningDetector settings: return settings.Offset ?? 0.0;
                case null: throw new ArgumentNullException(nameof(detector));
                default: return 0.0;
            }
        }

        private static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }
}

namespace Rendario.Applications.Common.Omp.Base
{
    /// <summary>Configuration of the control interface (which instrument to simulate).</summary>
    public class OmpConfigurationBase
    {
        /// <summary>Whether the simulated instrument has a STEM unit.</summary>
        public bool StemAvailable { get; set; } = true;

        /// <summary>Whether the simulated column has an energy filter.</summary>
        public bool EnergyFilterAvailable { get; set; } = true;

        /// <summary>Whether the simulated source is a cold FEG (else a thermionic source).</summary>
        public bool ColdFeg { get; set; } = true;

        /// <summary>What the installed instrument has; the host's side sets it before the instrument is created.</summary>
        public static OmpConfigurationBase Installed { get; set; } = new OmpConfigurationBase();

        /// <summary>Reads the configuration (a copy of <see cref="Installed"/>).</summary>
        public static OmpConfigurationBase Load() => (OmpConfigurationBase)Installed.MemberwiseClone();
    }
}

namespace Rendario.Applications.Common.Omp.Offline
{
    using Rendario.Applications.Common.Omp.Base;
    using Rendario.Applications.Common.Omp.Interface;

    /// <summary>Creates an instrument that works without a microscope (the simulator).</summary>
    public static class OfflineInstrumentFactory
    {
        public static IInstrument CreateOfflineInstrument(OmpConfigurationBase configuration) =>
            new SimulatedInstrument(configuration ?? OmpConfigurationBase.Load());
    }
}

namespace TemApp.OneOmp
{
    using Rendario.Applications.Common.Omp.Base;
    using Rendario.Applications.Common.Omp.Interface;

    /// <summary>Creates and destroys the instrument of the application (here the simulator).</summary>
    public static class OneOmpFactory
    {
        /// <summary>The instrument created last (the current one of OmpFactory).</summary>
        public static IInstrument Instrument => OmpFactory.IsInstrumentCreated ? OmpFactory.Instrument : null;

        /// <summary>Creates a new instrument, makes it the current one and returns it.</summary>
        public static IInstrument CreateOneOMP(OmpConfigurationBase configuration, bool loadCalibrations)
        {
            OmpFactory.DisposeInstrument();
            var instrument = new SimulatedInstrument(configuration ?? OmpConfigurationBase.Load());
            OmpFactory.SetInstrument(instrument);
            return instrument;
        }

        public static void DestroyOneOMP() => OmpFactory.DisposeInstrument();
    }
}
