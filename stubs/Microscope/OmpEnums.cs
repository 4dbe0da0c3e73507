// Stand-in for the microscope's control interface: the enumerations of Rendario.Applications.Common.Omp.Interface.
// Where the plug-in spells one value in several ways (older and newer names), the extra names are aliases of one value.
using System;

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>TEM (parallel beam, camera) or STEM (scanned probe, detectors).</summary>
    public enum InstrumentMode
    {
        InstrumentModeTem = 0,
        InstrumentModeStem = 1,
        Tem = InstrumentModeTem,
        Stem = InstrumentModeStem,
        TEM = InstrumentModeTem,
        STEM = InstrumentModeStem,
    }

    /// <summary>Imaging lens mode of the projection system.</summary>
    public enum OpticalMode
    {
        OpticalModeLm = 0,
        OpticalModeMag = 1,
        OpticalModeStemLm = 2,
        OpticalModeStemMag = 3,
        OpticalModeDiffraction = 4,
        TEMMag = OpticalModeMag,
        Imaging = OpticalModeMag,
        Conventional = OpticalModeMag,
        LM_STEM = OpticalModeStemLm,
    }

    /// <summary>Sub range of the Mag mode (Mi, SA, Mh) or the STEM sub mode.</summary>
    public enum OpticalSubMode
    {
        OpticalSubModeMi = 0,
        OpticalSubModeSa = 1,
        OpticalSubModeMh = 2,
        OpticalSubModeStemLm = 3,
        OpticalSubModeLm = 4,
    }

    /// <summary>Magnification series of the projection system; EFTEM uses the Diffraction series.</summary>
    public enum MagnificationSeries
    {
        Imaging = 0,
        Diffraction = 1,
    }

    /// <summary>Imaging or diffraction projection.</summary>
    public enum ProjectionMode
    {
        Imaging = 0,
        Diffraction = 1,
    }

    /// <summary>Condenser system in use (two or three lenses).</summary>
    public enum CondenserMode
    {
        TwoLenses = 0,
        ThreeLenses = 1,
        Nano = 2,
        TwoCondenser = TwoLenses,
        ThreeCondenser = ThreeLenses,
    }

    /// <summary>The condenser lens system the column is built with.</summary>
    public enum CondenserLensSystem
    {
        TwoLenses = 0,
        ThreeLenses = 1,
    }

    /// <summary>Illumination sub mode of the condenser system.</summary>
    public enum CondenserSubMode
    {
        Unknown = 0,
        ParallelBeam = 1,
        ConvergentProbe = 2,
        HollowCone = 3,
        SpotScanning = 4,
        MicroProbe = 5,
        NanoProbe = 6,
        Condenser1 = 7,
        Condenser2 = 8,
        Micro = MicroProbe,
        Nano = NanoProbe,
    }

    /// <summary>C2 crossover (beam convergence range) of a three-lens condenser.</summary>
    public enum C2CrossoverMode
    {
        C2CrossoverUnknown = 0,
        C2CrossoverNormal = 1,
        C2CrossoverExpanded = 2,
        Small = C2CrossoverNormal,
        Large = C2CrossoverExpanded,
    }

    /// <summary>Kind of detector or camera.</summary>
    public enum Detector
    {
        Unknown = 0,
        CCDCam = 1,
        CetaCam = 2,
        EFTEMCam = 3,
        FluCam = 4,
        DirectElectronCamera = 5,
        HAADF = 10,
        DarkField = 11,
        BrightField = 12,
        BackScattered = 13,
    }

    /// <summary>Where a camera sits in the column.</summary>
    public enum CameraLocation
    {
        Unknown = 0,
        OnAxis = 1,
        WideAngle = 2,
        BehindEnergyFilter = 3,
    }

    /// <summary>Insertion state of a STEM detector.</summary>
    public enum DetectorInsertionState
    {
        Invalid = 0,
        Retracted = 1,
        Enabled = 2,
        Moving = 3,
    }

    /// <summary>Kind of a scanning detector.</summary>
    public enum ScanningDetectorType
    {
        HAADF = 0,
        DarkField = 1,
        BrightField = 2,
        BackScattered = 3,
    }

    /// <summary>Scan area of a raster scan.</summary>
    public enum RasterScanImageSize
    {
        Full = 0,
        Half = 1,
        Quarter = 2,
    }

    /// <summary>State of the column valves.</summary>
    public enum ValveState
    {
        UNKNOWN = 0,
        OPEN = 1,
        CLOSED = 2,
    }

    /// <summary>Electron source type.</summary>
    public enum SourceType
    {
        Thermionic = 0,
        FieldEmissionSource = 1,
    }

    /// <summary>Field emission gun kind.</summary>
    public enum FegType
    {
        Schottky = 0,
        Cold = 1,
    }

    /// <summary>State of the stage.</summary>
    public enum StageState
    {
        Ready = 0,
        Moving = 1,
        Disabled = 2,
        Unavailable = 3,
    }

    /// <summary>Axes of the stage, combinable.</summary>
    [Flags]
    public enum StageAxisMask
    {
        None = 0,
        X = 1,
        Y = 2,
        Z = 4,
        A = 8,
        B = 16,
    }

    /// <summary>Aperture mechanisms of the column (same order as the plug-in's own enumeration).</summary>
    public enum ApertureMechanismId
    {
        Unknown,
        C1,
        C2,
        C3,
        Obj,
        Sa,
    }

    /// <summary>States of an aperture mechanism (same order as the plug-in's own enumeration).</summary>
    public enum ApertureMechanismState
    {
        Aligning,
        Arbitrary,
        Disabled,
        Error,
        Homing,
        Inserted,
        Moving,
        Retracted,
    }

    /// <summary>Kind of aperture.</summary>
    public enum ApertureType
    {
        Circular = 0,
        Phaseplate = 1,
    }

    /// <summary>Product family of the instrument.</summary>
    public enum MicroscopeType
    {
        Unknown = 0,
        Talos = 1,
        Titan = 2,
        Tecnai = 3,
        Krios = 4,
    }

    /// <summary>Camera exposure mode.</summary>
    public enum ExposureMode
    {
        None = 0,
        ManualExposure = 1,
        TimeBased = 2,
    }

    /// <summary>Position of the fluorescent screen.</summary>
    public enum ScreenPosition
    {
        Unknown = 0,
        Up = 1,
        Down = 2,
    }

    /// <summary>Lens groups that can be normalized.</summary>
    [Flags]
    public enum Lenses
    {
        None = 0,
        Condenser = 1,
        Objective = 2,
        Projector = 4,
        All = Condenser | Objective | Projector,
    }

    /// <summary>State of the energy filter.</summary>
    public enum EnergyFilterStatus
    {
        Unavailable = 0,
        Ready = 1,
        Busy = 2,
    }

    /// <summary>Apertured cold-FEG mode.</summary>
    public enum AperturedCfegMode
    {
        Off = 0,
        On = 1,
    }

    /// <summary>Gun lens settings.</summary>
    public enum Gun
    {
        Default = 0,
    }

    /// <summary>Optics filter (normalisation link between cameras and lens settings).</summary>
    public enum OpticsFilter
    {
        None = 0,
        CameraFilter = 1,
        TemFilter = 2,
        ProjectorFilter = 3,
    }
}
