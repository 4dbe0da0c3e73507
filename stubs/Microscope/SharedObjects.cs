// Stand-in for the microscope's control interface: the shared value objects of Rendario.SharedObjects (stage positions, optics and acquisition settings, images).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.Serialization;
using Rendario.Imaging;

namespace Rendario.SharedObjects
{
    /// <summary>A stage position: X, Y, Z in metres, A (alpha tilt) and B (beta tilt) in radians.</summary>
    [DataContract]
    public class StagePosition : IEquatable<StagePosition>
    {
        public StagePosition()
        {
        }

        public StagePosition(double x, double y, double z)
            : this(x, y, z, 0.0, 0.0)
        {
        }

        public StagePosition(double x, double y, double z, double a, double b)
        {
            X = x;
            Y = y;
            Z = z;
            A = a;
            B = b;
        }

        [DataMember] public double X { get; set; }
        [DataMember] public double Y { get; set; }
        [DataMember] public double Z { get; set; }
        [DataMember] public double A { get; set; }
        [DataMember] public double B { get; set; }

        public StagePosition Clone() => new StagePosition(X, Y, Z, A, B);

        public bool Equals(StagePosition other) =>
            other != null && X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z) && A.Equals(other.A) && B.Equals(other.B);

        public override bool Equals(object obj) => Equals(obj as StagePosition);

        public override int GetHashCode()
        {
            unchecked
            {
                int h = X.GetHashCode();
                h = h * 397 ^ Y.GetHashCode();
                h = h * 397 ^ Z.GetHashCode();
                h = h * 397 ^ A.GetHashCode();
                return h * 397 ^ B.GetHashCode();
            }
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "(X={0:G6} m, Y={1:G6} m, Z={2:G6} m, A={3:G6} rad, B={4:G6} rad)", X, Y, Z, A, B);
    }

    /// <summary>Probe mode of the condenser system.</summary>
    public enum ProbeMode
    {
        tsm_ProbeMode_micro = 0,
        tsm_ProbeMode_nano = 1,
        Micro = tsm_ProbeMode_micro,
        MicroProbe = tsm_ProbeMode_micro,
        Nano = tsm_ProbeMode_nano,
        NanoProbe = tsm_ProbeMode_nano,
    }

    /// <summary>Sub range of the high magnification (Mag) mode.</summary>
    public enum HighMagnificationSubMode
    {
        Mi = 0,
        SA = 1,
        Mh = 2,
        MH = Mh,
    }

    public enum ColumnOperatingMode
    {
        tsm_ColumnOperatingMode_tem = 0,
        tsm_ColumnOperatingMode_stem = 1,
    }

    public enum ObjectiveLensMode
    {
        tsm_ObjectiveLensMode_hm = 0,
        tsm_ObjectiveLensMode_lowmag = 1,
        tsm_ObjectiveLensMode_stem = 2,
        Off = 3,
    }

    public enum ProjectorMode
    {
        tsm_ProjectorMode_im = 0,
        tsm_ProjectorMode_diff = 1,
    }

    public enum IlluminationMode
    {
        tsm_IlluminationMode_parallel = 0,
        tsm_IlluminationMode_probe = 1,
        tsm_IlluminationMode_spotScanPlus = 2,
    }

    public enum IlluminationProbeSubMode
    {
        tsm_IlluminationProbeSubMode_normal = 0,
        tsm_IlluminationProbeSubMode_expand = 1,
        Nanoprobe = 2,
    }


    /// <summary>A binning or a scan resolution (X by Y).</summary>
    [DataContract]
    public class Resolution : Rendario.Applications.Common.Omp.Interface.IResolution
    {
        public Resolution()
        {
        }

        public Resolution(int x, int y)
        {
            X = x;
            Y = y;
        }

        [DataMember] public int X { get; set; }
        [DataMember] public int Y { get; set; }

        public override string ToString() => $"{X}x{Y}";
    }

    /// <summary>A magnification of a preset: index (the nominal value) and high magnification sub mode.</summary>
    [DataContract]
    public class TemMagnification
    {
        public TemMagnification()
        {
        }

        public TemMagnification(int index, HighMagnificationSubMode? subMode)
        {
            NominalMagnification = index;
            SubMode = subMode;
        }

        [DataMember] public double NominalMagnification { get; set; }
        [DataMember] public HighMagnificationSubMode? SubMode { get; set; }
    }

    /// <summary>An aperture of a preset.</summary>
    [DataContract]
    public class ApertureSetting
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public double Diameter { get; set; }
    }

    /// <summary>The apertures of a preset.</summary>
    [DataContract]
    public class ApertureSettings
    {
        [DataMember] public ApertureSetting C1Aperture { get; set; } = new ApertureSetting();
        [DataMember] public ApertureSetting C2Aperture { get; set; } = new ApertureSetting();
        [DataMember] public ApertureSetting ObjectiveAperture { get; set; } = new ApertureSetting();
    }

    /// <summary>The energy filter settings of a preset.</summary>
    [DataContract]
    public class EnergyFilterSettings
    {
        [DataMember] public bool EnergySelectionSlitInserted { get; set; }
        [DataMember] public double EnergySelectionSlitWidth { get; set; }
    }

    /// <summary>Optics settings (of a preset, or the column's legacy optics description).</summary>
    [DataContract]
    public class Optics
    {
        [DataMember] public ColumnOperatingMode ColumnOperatingMode { get; set; }
        [DataMember] public ObjectiveLensMode ObjectiveLensMode { get; set; }
        [DataMember] public ProjectorMode ProjectorMode { get; set; }
        [DataMember] public ProbeMode? ProbeMode { get; set; }
        [DataMember] public IlluminationMode? IlluminationMode { get; set; }
        [DataMember] public IlluminationProbeSubMode? IlluminationProbeSubMode { get; set; }
        [DataMember] public TemMagnification TemMagnification { get; set; }
        [DataMember] public int? SpotIndex { get; set; }
        [DataMember] public double? Intensity { get; set; }
        [DataMember] public double? BeamDiameter { get; set; }
        [DataMember] public double? BeamConvergence { get; set; }
        [DataMember] public double? Focus { get; set; }
        [DataMember] public double? Defocus { get; set; }
        [DataMember] public double? StemFieldOfView { get; set; }
        [DataMember] public double? Cameralength { get; set; }
        [DataMember] public ApertureSettings Apertures { get; set; }
        [DataMember] public EnergyFilterSettings EnergyFilter { get; set; }
    }

    /// <summary>Camera settings of an acquisition.</summary>
    [DataContract]
    public class Camera
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public double ExposureTime { get; set; }
        /// <summary>Binning in X and Y.</summary>
        [DataMember] public Point Binning { get; set; } = new Point(1, 1);

        /// <summary>Read-out area in binned pixels (empty: the whole sensor).</summary>
        [DataMember] public Rectangle ReadoutArea { get; set; }
        [DataMember] public int Bits { get; set; } = 16;
        [DataMember] public Dictionary<string, object> CameraSpecificInput { get; set; }
    }

    /// <summary>Scan settings of a STEM acquisition (resolution, dwell time in seconds, scan rotation in radians).</summary>
    [DataContract]
    public class ScanSettings
    {
        [DataMember] public Size Resolution { get; set; }
        [DataMember] public double DwellTime { get; set; }
        [DataMember] public double ScanRotation { get; set; }
    }

    /// <summary>Settings of one acquisition: camera, scan and scanning detector.</summary>
    [DataContract]
    public class Acquisition
    {
        [DataMember] public Camera Camera { get; set; } = new Camera();
        [DataMember] public ScanSettings ScanSettings { get; set; } = new ScanSettings();
        [DataMember] public Rendario.Applications.Common.Omp.Interface.ScanningDetector ScanningDetector { get; set; }
        [DataMember] public DateTime AcquisitionDateTime { get; set; }
    }

    /// <summary>The microscope's record of how an image was taken.</summary>
    public class MicroscopeData
    {
        public Acquisition Acquisition { get; } = new Acquisition();
    }

    /// <summary>An image taken by the microscope.</summary>
    public class MicroscopeImage : IDisposable
    {
        public MicroscopeImage(RawImage rawImage)
        {
            RawImage = rawImage ?? throw new ArgumentNullException(nameof(rawImage));
            AcquisitionTime = DateTime.Now;
        }

        public RawImage RawImage { get; }

        public Size Size => RawImage.Size;

        public MicroscopeData MicroscopeData { get; } = new MicroscopeData();

        public DateTime AcquisitionTime { get => MicroscopeData.Acquisition.AcquisitionDateTime; set => MicroscopeData.Acquisition.AcquisitionDateTime = value; }

        /// <summary>Edge of one pixel in metres in the specimen, when known (0 otherwise).</summary>
        public SizeF PixelSize { get; set; }

        public void Dispose() => RawImage.Dispose();
    }
}
