// Stand-in for the microscope's control interface: the instrument and its parts (Rendario.Applications.Common.Omp.Interface).
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using Rendario.Types;

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>The whole microscope.</summary>
    public interface IInstrument : IDisposable
    {
        InstrumentMode Mode { get; set; }
        bool IsRunning { get; }
        IAcquisition Acquisition { get; }
        IColumn Column { get; }
        IConfiguration Configuration { get; }
        IDetectors Detectors { get; }
        IOmpConfiguration OmpConfiguration { get; }
        IScan Scan { get; }
        IScreen Screen { get; }
        IVacuum Vacuum { get; }
    }

    /// <summary>The electron-optical column.</summary>
    public interface IColumn
    {
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<IColumnMode>> ColumnModeChanged;

        /// <summary>Operating mode (TEM/STEM, lens modes, probe mode). Setting it switches the column.</summary>
        ColumnMode Mode { get; set; }

        /// <summary>STEM scan field of view (full scan) in metres.</summary>
        Vector FullScanFieldOfViewAsVector { get; set; }

        /// <summary>STEM scan rotation in radians.</summary>
        double ScanRotation { get; set; }

        IList<IApertureMechanism> ApertureMechanisms { get; }

        /// <summary>Smallest and largest STEM scan field of view in the given optics.</summary>
        FullScanFieldOfViewRange GetFullScanFieldOfViewRange(Optics optics);

        IOptics Optics { get; }
        ISource Source { get; }
        IStage Stage { get; }
    }

    /// <summary>Description of a column mode.</summary>
    public interface IColumnMode
    {
    }

    /// <summary>Optics of the column: illumination, projection, energy filter, beam blanker.</summary>
    public interface IOptics
    {
        IIllumination Illumination { get; }
        IProjection Projection { get; }

        /// <summary>The energy filter, or null when the column has none.</summary>
        IEnergyFilter Energyfilter { get; }

        bool IsBeamBlanked();
        void BlankBeam();
        void UnblankBeam();
    }

    /// <summary>Condenser (illumination) system.</summary>
    public interface IIllumination
    {
        /// <summary>Beam shift in metres.</summary>
        SizeF BeamShift { get; set; }
        CondenserMode CondenserMode { get; set; }
        CondenserSubMode CondenserSubMode { get; set; }

        /// <summary>Illuminated area diameter in metres (three-lens condenser).</summary>
        double IlluminatedAreaDiameter { get; set; }

        /// <summary>Intensity (two-lens condenser), 0..1.</summary>
        double Intensity { get; set; }
        ProbeMode ProbeMode { get; set; }
        uint SpotSizeIndex { get; set; }

        /// <summary>Beam convergence semi-angle in radians.</summary>
        double BeamConvergence { get; set; }
        C2CrossoverMode C2Crossover { get; set; }
        bool IsIntensityFocusAvailable { get; }

        /// <summary>STEM probe focus by the condenser, in metres.</summary>
        double IntensityFocus { get; set; }
        double C2LensPercentage { get; }
        double C3LensPercentage { get; }
        PointD CondenserStigmator { get; set; }

        /// <summary>Smallest and largest spot size index.</summary>
        RangeData<int> GetSpotSizeRange();

        /// <summary>Sets the STEM focus (on instruments without intensity focus).</summary>
        void SetStemFocus(double focus);
    }

    /// <summary>Objective and projector system.</summary>
    public interface IProjection
    {
        /// <summary>Camera length in metres (diffraction, STEM).</summary>
        double CameraLength { get; }

        /// <summary>One-based index into CameraLengths.</summary>
        int CameraLengthIndex { get; set; }
        IList<double> CameraLengths { get; }

        /// <summary>Focus in metres (relative to eucentric focus).</summary>
        double Focus { get; set; }

        /// <summary>Defocus in metres (focus relative to the user's zero).</summary>
        double Defocus { get; set; }
        bool IsObjectiveFocusAvailable { get; }
        double ObjectiveFocus { get; set; }

        /// <summary>Objective lens excitation, percent.</summary>
        double ObjectiveExcitation { get; }

        /// <summary>Combined image-beam shift in metres.</summary>
        SizeF ImageBeamShift { get; set; }

        /// <summary>Image shift in metres.</summary>
        SizeF ImageShift { get; set; }

        /// <summary>Nominal magnification. Setting it picks the nearest one of the table.</summary>
        double Magnification { get; set; }

        /// <summary>Index of the magnification in the table (1-based as on the instrument).</summary>
        uint MagnificationIndex { get; set; }
        MagnificationSeries MagnificationSeries { get; set; }
        OpticalMode OpticalMode { get; }
        OpticalSubMode OpticalSubMode { get; }
    }

    /// <summary>The specimen stage.</summary>
    public interface IStage
    {
        /// <summary>Raised after each change of the position.</summary>
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<StagePosition>> PositionChanged;

        StagePosition Position { get; }
        StageState State { get; }

        /// <summary>Distance in metres the stage keeps away from its limits.</summary>
        double KeepAwayDistance { get; }

        /// <summary>Field of view the stage covers, in metres.</summary>
        double StageFOV { get; }

        /// <summary>Limits of the axis given (one axis; metres for X, Y, Z, radians for A, B).</summary>
        RangeData<double> GetAxesLimits(StageAxisMask axisMask);

        /// <summary>Moves the axes named in the mask to the position's values (absolute).</summary>
        void MoveTo(StagePosition position, StageAxisMask axisMask);

        /// <summary>Moves the axes named in the mask by the position's values (relative).</summary>
        void MoveBy(StagePosition delta, StageAxisMask axisMask);
    }

    /// <summary>Electron source.</summary>
    public interface ISource
    {
        bool Emission { get; set; }
        SourceType Type { get; }
        bool IsRecoveringFromFlashover { get; }

        /// <summary>The field emission gun; throws for other sources ("Not supported by IOM").</summary>
        IFieldEmissionSource FieldEmissionSource { get; }

        /// <summary>Acceleration voltage in volts.</summary>
        double HighTension { get; set; }
    }

    /// <summary>Field emission gun.</summary>
    public interface IFieldEmissionSource
    {
        FegType TipType { get; }
        bool IsOperating { get; }
        void PowerDown();

        /// <summary>Whether the tip needs flashing (cold FEG emission decays with time).</summary>
        bool IsFlashingAdvised { get; }

        /// <summary>Flashes the tip (cold FEG), restoring its emission.</summary>
        void Flash();

        /// <summary>Emission current in amperes.</summary>
        double EmissionCurrent { get; }
    }

    /// <summary>Called with the new state of the column valves.</summary>
    public delegate void ValveStateEventHandler(ValveState state);

    /// <summary>Vacuum system.</summary>
    public interface IVacuum
    {
        event ValveStateEventHandler ValveStateChanged;
        ValveState ColumnValvesState { get; }
        void OpenColumnValves();
        void CloseColumnValves();
    }

    /// <summary>Fluorescent screen.</summary>
    public interface IScreen
    {
        void SetScreenPosition(ScreenPosition position);
    }

    /// <summary>STEM scan generator.</summary>
    public interface IScan
    {
        /// <summary>Time in seconds to scan one frame of the given size with the given dwell time (s).</summary>
        double GetFrameTime(double dwellTime, Size size);
    }

    /// <summary>Cameras and STEM acquisition.</summary>
    public interface IAcquisition
    {
        IList<ICameraDetector> AvailableCameras { get; }
        ICameraDetector CurrentCamera { get; set; }

        /// <summary>Takes one camera image.</summary>
        RawImageResult AcquireCcdImage(ICameraSetting cameraSetting);

        /// <summary>Scans one frame and returns one image per detector, keyed by detector name.</summary>
        Dictionary<string, RawImageResult> AcquireImagesWithMetadata(IEnumerable<IStemDetector> detectors, IRasterScanParams rasterScanParams);

        /// <summary>Stops a running acquisition.</summary>
        void DeactivateAcquisition();

        /// <summary>Smallest and largest STEM dwell time in seconds.</summary>
        void GetDwellTimeMinMax(out double min, out double max);

        /// <summary>STEM scan resolutions (width X by height Y).</summary>
        IList<IResolution> GetSupportedScanningResolutions();
    }

    /// <summary>The detectors of the instrument.</summary>
    public interface IDetectors
    {
        IList<IStemDetector> StemDetectors { get; }
    }

    /// <summary>Configuration of the instrument.</summary>
    public interface IConfiguration
    {
        bool StemAvailable { get; }
        MicroscopeType ProductFamily { get; }
        string ProductVersion { get; }
        CondenserLensSystem CondenserLensSystem { get; }
    }

    /// <summary>Settings of the control interface itself.</summary>
    public interface IOmpConfiguration
    {
        /// <summary>Time in seconds the beam settles after unblanking.</summary>
        double BeamBlankerUnblankSettingTime { get; set; }
    }

    /// <summary>Energy filter with its energy selecting slit.</summary>
    public interface IEnergyFilter
    {
        EnergyFilterStatus Status { get; }
        bool IsSlitAvailable { get; }
        bool IsSlitInserted { get; }

        /// <summary>Slit width in eV.</summary>
        double SlitWidth { get; set; }
        RangeData<double> GetSlitWidthRange();
        void InsertSlit();
        void RetractSlit();
    }

    /// <summary>An aperture mechanism (strip of apertures).</summary>
    public interface IApertureMechanism
    {
        event EventHandler<ApertureMechanismStateChangedEventArgs> ApertureMechanismStateChanged;
        ApertureMechanismId Id { get; }
        ApertureMechanismState State { get; }
        IList<IAperture> Apertures { get; }
        IAperture SelectedAperture { get; }
        void Enable();
        void Disable();
        void Insert();
        void SelectAperture(IAperture aperture);
    }

    /// <summary>One aperture of a mechanism.</summary>
    public interface IAperture
    {
        ApertureType Type { get; }

        /// <summary>Diameter in metres.</summary>
        double Diameter { get; }
        Vector ReferencePosition { get; }
        Vector Offset { get; set; }
        object IOMSource { get; }
        string Name { get; }
    }

    /// <summary>A binning or a resolution (X by Y).</summary>
    public interface IResolution
    {
        int X { get; }
        int Y { get; }
    }

    /// <summary>A camera.</summary>
    public interface ICameraDetector
    {
        string Name { get; }
        Detector Id { get; }
        CameraLocation Location { get; }
        CameraDetectorType Type { get; }

        /// <summary>A new set of default acquisition parameters of this camera.</summary>
        ICameraAcqParams GetDefaultAcqParams();
    }

    /// <summary>Kind of camera sensor.</summary>
    public enum CameraDetectorType
    {
        Ccd = 0,
        Cmos = 1,
        DirectElectron = 2,
    }

    public interface ICetaCameraDetector : ICameraDetector
    {
    }

    public interface IFalconECCameraDetector : ICameraDetector
    {
    }

    public interface IBioQuantumCameraDetector : ICameraDetector
    {
    }

    /// <summary>Exposure of a camera acquisition.</summary>
    public interface ICameraExposureParams
    {
        ExposureMode ExposureMode { get; set; }

        /// <summary>Exposure time in seconds.</summary>
        double ExposureTime { get; set; }
    }

    /// <summary>Readout of a camera acquisition.</summary>
    public interface ICameraReadoutParams
    {
        IResolution Binning { get; set; }

        /// <summary>Read-out area in binned pixels.</summary>
        Rectangle Area { get; set; }

        /// <summary>Whole sensor in unbinned pixels.</summary>
        Rectangle MaxArea { get; }
        IList<IResolution> SupportedBinnings { get; }
    }

    /// <summary>Acquisition parameters of a camera.</summary>
    public interface ICameraAcqParams
    {
        ICameraExposureParams Exposure { get; }
        ICameraReadoutParams Readout { get; }
    }

    /// <summary>Extra parameters of a Ceta camera.</summary>
    public interface ICetaAcqParams : ICameraAcqParams
    {
        bool NoiseReduction { get; set; }
        int FramesSummed { get; set; }
        int MaxFramesSummed { get; }
        int MinFramesSummed { get; }
    }

    /// <summary>Extra parameters of a counting (direct electron) camera.</summary>
    public interface ICountingParams : ICameraAcqParams
    {
        bool ElectronCounting { get; set; }
        bool AlignIntegratedImage { get; set; }
    }

    /// <summary>A camera with the parameters to acquire with.</summary>
    public interface ICameraSetting
    {
        ICameraDetector Detector { get; }
        ICameraAcqParams AcqParams { get; }

        /// <summary>The same settings as shared acquisition settings.</summary>
        Acquisition ToSharedAcquisition();
    }

    /// <summary>A detector that can be scanned.</summary>
    public interface IScanningDetector
    {
        string Name { get; }
    }

    /// <summary>A STEM detector.</summary>
    public interface IStemDetector : IScanningDetector
    {
        Detector Id { get; }

        /// <summary>Gain (contrast), 0..100.</summary>
        double Gain { get; set; }

        /// <summary>Offset (brightness), -100..100.</summary>
        double Offset { get; set; }
        DetectorInsertionState InsertionState { get; }
        bool IsRetractable { get; }
        void Insert();
    }

    /// <summary>A STEM detector made of several segments.</summary>
    public interface IMultiSegmentStemDetector : IStemDetector
    {
        IList<IStemDetectorSegment> Segments { get; }
    }

    /// <summary>One segment of a multi-segment STEM detector.</summary>
    public interface IStemDetectorSegment
    {
        string Name { get; }
    }

    /// <summary>Parameters of one STEM raster scan.</summary>
    public interface IRasterScanParams
    {
        /// <summary>Dwell time per pixel in seconds.</summary>
        double DwellTime { get; }

        /// <summary>Binning of the full scan (the frame has full size / binning pixels per side).</summary>
        int Binning { get; }
        RasterScanImageSize ImageSize { get; }

        /// <summary>Reduced area of the scan, as fractions of the full frame; null for the whole frame.</summary>
        RectangleF? ReducedArea { get; }

        /// <summary>Segments to read per multi-segment detector name; may be null.</summary>
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> ScanParameters { get; }
    }
}
