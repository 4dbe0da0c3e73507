using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Types;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Top-level facade over the microscope: connection, mode, parts, auto function events and
    /// corrections.
    /// </summary>
    public interface IMicroscope
    {
        string MicroscopeModel { get; }
        Version MicroscopeVersion { get; }

        bool IsColdFegFlashingSupported { get; }
        bool IsConnected { get; }

        void Connect();

        void Disconnect();

        /// <summary>
        /// Tells whether any camera can acquire images in the given mode.
        /// </summary>
        bool AreAnyCamerasAvailableForMode(InstrumentMode mode);

        bool IsModeSupported(InstrumentMode mode);

        bool IsModeActive(InstrumentMode mode);

        /// <summary>
        /// Event raised when isConnected changed
        /// </summary>
        event EventHandler IsConnectedChanged;

        /// <summary>
        /// Gets the current mode.
        /// </summary>
        InstrumentMode InstrumentMode { get; }

        /// <summary>
        /// Event raised when the instrument mode changes
        /// </summary>
        event EventHandler InstrumentModeChanged;

        /// <summary>
        /// Gets the current condenser mode (three lenses or two lenses).
        /// </summary>
        CondenserMode CondenserMode { get; }

        /// <summary>
        /// Gets the current condenser lens system (e.g., Methode-64, Titan-65, Krios 67 TwoIllumLens etc.).
        /// </summary>
        CondenserLensSystem CondenserLensSystem { get; }

        /// <summary>
        /// Gets the Energy Filter.
        /// This allows the user to retract and insert the EnergyFilterSlit and width the EnergyFilterSlitWidth (While is 0.0 mm when retracted)
        /// </summary>
        IEnergyFilter EnergyFilter { get; }

        /// <summary>
        /// True if the energyFilter is availabe.
        /// </summary>
        bool IsEnergyFilterAvailable { get; }

        /// <summary>
        /// Gets the stage.
        /// </summary>
        IStage Stage { get; }

        /// <summary>
        /// Gets the projection lens controller.
        /// </summary>
        IProjection Projection { get; }

        /// <summary>
        /// Condenser illumination controls.
        /// </summary>
        IIllumination Illumination { get; }

        /// <summary>
        /// C2Apertures provides information about the apertures currently defined for the selected mechanism. NOTE: this list might change depending upon the state of the microscope - apertures are only available for imaging when provided via this interface however please note that when the condensor lenses are in aprture beam path dont move the virtual or the c2 aperture bite will move the c2 aperture the and normalization will go wrong.
        /// </summary>
        IList<IAperture> C2Apertures { get; }

        /// <summary>
        /// Event that is raised when the stage moving state changes
        /// </summary>
        event EventHandler IsStageMovingChanged;

        /// <summary>
        /// Raised when stage geometry changed when new user or new grid holder inserted
        /// </summary>
        event EventHandler StageGeometryChanged;

        /// <summary>
        /// Field-of-view model.
        /// </summary>
        IFovModel FovModel { get; }

        /// <summary>
        /// Eveny raised at every stage position change, when the grid is at the imaging position.
        /// </summary>
        event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        /// <summary>
        /// Raised when the horizontal field width changes.
        /// </summary>
        event EventHandler<HfwChangedEventArgs> HfwChanged;

        /// <summary>
        /// Gets the acquisition for Eftem  mode.
        /// </summary>
        IAcquisitionTemEftem AcquisitionEftem { get; }

        /// <summary>
        /// Gets the acquisition component for stem mode.
        /// </summary>
        IAcquisitionStem AcquisitionStem { get; }

        /// <summary>
        /// Gets the acquisition component for different tem modes.
        /// </summary>
        IAcquisitionTemEftem AcquisitionTem { get; }

        /// <summary>
        /// Gets the acquisition for the current mode.
        /// </summary>
        IAcquisitionTemEftem GetAcquisitionForMode(InstrumentMode mode);

        /// <summary>
        /// Gets the main column interface.
        /// </summary>
        IColumn Column { get; }

        /// <summary>
        /// Moves the stage to the specified tile view.
        /// </summary>
        /// <param name="calculator">Location of the stage to move to.</param>
        /// <param name="acquisitionParameters">Property used to specify the acquisition parameters.</param>
        /// <exception cref="Common.Tasks.PerseusOperationCanceledException">The move was canceled. The stage may or may not be positioned at the requested location.</exception>
        /// <exception cref="StageTimeoutException">Indicates that a timeout occurred prior to completing the move.</exception>
        /// <exception cref="PerseusStageLimitsViolatedException">An attempt to move the stage beyond its limits was made.</exception>
        /// <exception cref="Exception">An unspecified exception occurred during processing.</exception>
        void MoveToTile(ITilePositionCalculator calculator, TileCoordinates tileCoord, ITemAcquisitionParameters acquisitionParameters, CancellationToken cancelToken);

        /// <summary>
        /// Applies the optics needed for these acquisition parameters before acquiring.
        /// </summary>
        void SetupMicroscope(ITemAcquisitionParameters acqParams);

        /// <summary>
        /// Sets the notification pipeline so the microscope abstraction can send notifications about errors or other information to the user
        /// </summary>
        /// <param name="pipeline"></param>
        void SetNotificationPipeline(INotificationPipeline pipeline);

        /// <summary>
        /// Events from the STEM and TEM/EFTEM auto function tasks. The handler methods below are
        /// public so that they can be wired to those tasks.
        /// </summary>
        event EventHandler<EventArgs<TaskExecutionStatus>> AutoFocusStemExecutionStatusChanged;

        event EventHandler<EventArgs<TaskExecutionStatus>> AutoEucentricStemExecutionStatusChanged;

        event EventHandler<CommunicateImageEventArgs> AutoEucentricStemImageAvailable;

        event EventHandler<CommunicateImageEventArgs> AutoFocusStemImageAvailable;

        event EventHandler<EventArgs<List<Rendario.Applications.AutoFunctions.BusinessLogic.Tasks.DefocusPoint>>> StemMeasurementUpdated;

        event EventHandler<EventArgs<TaskExecutionStatus>> OptiStemExecutionStatusChanged;

        event EventHandler<EventArgs<TaskExecutionStatus>> AutoEucentricTemEftemExecutionStatusChanged;

        event EventHandler<CommunicateImageEventArgs> AutoEucentricTemEftemImageAvailable;

        event EventHandler<EventArgs<TaskExecutionStatus>> AutoFocusTemEftemExecutionStatusChanged;

        event EventHandler<CommunicateImageEventArgs> AutoFocusTemEftemImageAvailable;

        void TemEftem_NewAutoFocusImageAvailable(object sender, CommunicateImageEventArgs e);

        void TemEftem_AutoFocusExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e);

        void TemEftem_NewAutoEucentricImageAvailable(object sender, CommunicateImageEventArgs e);

        void TemEftem_AutoEucentricExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e);

        void Stem_MeasurementUpdated(object sender, EventArgs<List<Rendario.Applications.AutoFunctions.BusinessLogic.Tasks.DefocusPoint>> e);

        void Stem_NewAutoFocusImageAvailable(object sender, CommunicateImageEventArgs e);

        void Stem_NewAutoEucentricImageAvailable(object sender, CommunicateImageEventArgs e);

        void Stem_AutoFocusExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e);

        void Stem_AutoEucentricExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e);

        void Stem_OptiStemExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e);

        /// <summary>
        /// Returns a bool that reports the outcome, unlike the void valve methods on IColumn.
        /// </summary>
        bool OpenColumnValves();

        bool CloseColumnValves();

        /// <summary>
        /// Gets the corrections to be applied to the display image.
        /// </summary>
        /// <param name="fovContext">Indicates the mode of the mircoscope and the camera that is attached</param>
        /// <returns></returns>
        AlignmentCorrection GetAlignmentCorrections(FovContext fovContext);

        /// <summary>
        /// The current mode and camera, used as input to the correction and shift queries.
        /// </summary>
        FovContext GetCurrentFovContext();

        /// <summary>
        /// Gets the phisical values of image shift.
        /// </summary>
        /// <param name="fovContext">Indicates the mode of the mircoscope and the camera that is attached</param>
        /// <returns>Returns the values of ImageShiftX and ImageShiftY in meters</returns>
        System.Windows.Point GetImageShift(FovContext fovContext);

        /// <summary>
        /// Gets the phisical values of beam shift.
        /// </summary>
        /// <param name="fovContext">Indicates the mode of the mircoscope and the camera that is attached</param>
        /// <returns>Returns the values of BeamShiftX and BeamShiftY in meters</returns>
        System.Windows.Point GetBeamShift(FovContext fovContext);

        /// <summary>
        /// Looks up the tiling correction for the given key.
        /// </summary>
        TilingCorrection GetTilingCorrection(TilingCorrectionKey tilingCorrectionKey);

        /// <summary>
        /// Save stores the current OptiSTEM settings and Restore puts them back; Restore needs a
        /// Save before it.
        /// </summary>
        void SaveOptiStemSettings(IAcquisitionParameters acquisitionParameters);

        void RestoreOptiStemSettings();
    }
}
