/*
 * Gathers a set of logging instrument parts from a part provider into one microscope object, which
 * exposes the stage, the column, projection and illumination wrappers, the per-mode acquisition
 * objects and field-of-view tracking. The constructor only fetches parts and reads the model and
 * version. Connect builds the stage, builds an acquisition object for each supported mode and the
 * column wrappers, and then sets IsConnected before the stage subscription, the mode checks and
 * the FOV model setup. Most public getters throw while disconnected, while the mode and condenser
 * getters return fallback values. Column, stage and FOV model events are relayed as this object's
 * own events, and SetupMicroscope reads values back from the instrument to choose between a
 * normalizing setup and a lighter one.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.Calibrations.BusinessLogic.Tasks;
using Rendario.Applications.Common.CalibrationsAccess;
using Rendario.Applications.Common.CalibrationsAccess.Offline;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Offline;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Common.Types;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using Rendario.Applications.Perseus.Project;
using Rendario.SharedObjects;
using Rendario.Types;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Point = System.Windows.Point;
using PointD = Rendario.Types.PointD;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Connection state lives in isConnected; the mode-dependent objects below are rebuilt by each
    /// successful Connect and released by Dispose.
    /// </summary>
    public sealed class Microscope : AbstractionBase, IMicroscope, IDisposable
    {
        #region Members

        /// <summary>
        /// Backing field read directly by InstrumentMode, CondenserMode and CondenserLensSystem, so
        /// those getters return fallbacks instead of throwing while disconnected.
        /// </summary>
        private bool isConnected;

        /// <summary>
        /// Built in Connect as a CorrectedStage or a SimpleStage depending on configuration; null
        /// before the first Connect and again after Dispose.
        /// </summary>
        private StageBase stage;
        /// <summary>
        /// Each acquisition field is assigned in Connect only when IsModeSupported reports its
        /// mode, so any of them can stay null; Dispose resets all three.
        /// </summary>
        private IAcquisitionTemEftem acquisitionEftem;
        private IAcquisitionStem acquisitionStem;
        private IAcquisitionTemEftem acquisitionTem;
        private IColumn column;
        private IProjection projection;
        private IIllumination illumination;
        private readonly LoggingVacuum vacuum;
        private readonly LoggingSource source;
        private readonly LoggingStage ompStage;
        private readonly LoggingIllumination ompIllumination;
        private readonly LoggingProjection ompProjection;
        private readonly LoggingInstrument instrument;
        private readonly LoggingAcquisition acquisition;
        private readonly LoggingScreen screen;
        private readonly LoggingOptics optics;
        private readonly LoggingOmpConfiguration ompConfiguration;
        /// <summary>
        /// Fetched in the constructor only when configuration reports STEM; otherwise it stays
        /// null, and AcquisitionStem, the only consumer shown, is then never built.
        /// </summary>
        private readonly LoggingScan scan;
        private readonly LoggingColumn ompColumn;
        private readonly LoggingDetectors detectors;
        private readonly LoggingConversions conversions;
        private readonly LoggingConfiguration configuration;
        private readonly ICalibrations ompCalibrations;
        private readonly ITacFactory tacFactory;
        private readonly ITileSetTemplatesService tileSetTemplatesService;
        private readonly INotificationsService notificationsService;
        private readonly IHealthMonitoringAcquisitionReporter acquisitionReporter;
        private readonly IHealthMonitoringStageReporter stageReporter;
        private readonly IViewerService viewerService;
        private readonly IAlignmentCorrections alignmentCorrections;
        
        private readonly ITilingCorrectionsService tilingCorrectionsService;

        /// <summary>
        /// Snapshot taken by SaveOptiStemSettings and written back by RestoreOptiStemSettings.
        /// </summary>
        private PointD savedCondenserStigmator;
        /// <summary>
        /// Holds the STEM parameters passed to SaveOptiStemSettings, or null when those parameters
        /// were not AcquisitionParametersStem.
        /// </summary>
        private AcquisitionParametersStem savedOptiStemParameters;

        /// <summary>
        /// Runs MicroscopeWatcher.Watch; created in InitFovModel and disposed by Dispose or when
        /// the watcher reports a connection failure.
        /// </summary>
        private LongRunningTask microscopeWatcherTask;

        /// <summary>
        /// Passed to every NotifyWarning raised during the parameter comparison; it keeps its
        /// default until SetNotificationPipeline is called.
        /// </summary>
        private INotificationPipeline notificationPipeline;

        /// <summary>
        /// Captured once at the end of Connect, so it reads false until a Connect has completed.
        /// </summary>
        private bool isColdFegSupported;

        /// <summary>
        /// The cached mode and magnification series are seeded in Connect and compared in
        /// OnColumnModeChanged, so InstrumentModeChanged fires only when either one really differs.
        /// </summary>
        private Common.Omp.Interface.InstrumentMode cachedOmpInstrumentMode;
        private Common.Omp.Interface.MagnificationSeries cachedOmpMagnificationSeries;

        /// <summary>
        /// Created in InitFovModel; while it is null, GetImageShift and GetBeamShift fall back to a
        /// zero shift.
        /// </summary>
        private FovShifts imageShifts;

        #endregion

        #region Event Handling stuff

        /// <summary>
        /// Events given an empty default handler are never null; the others start null and are
        /// raised through ?.Invoke.
        /// </summary>
        public event EventHandler IsConnectedChanged = (a, b) => { };
        public event EventHandler IsStageMovingChanged = (a, b) => { };
        public event EventHandler<EventArgs<TaskExecutionStatus>> AutoFocusStemExecutionStatusChanged;
        public event EventHandler<EventArgs<TaskExecutionStatus>> AutoEucentricStemExecutionStatusChanged;
        public event EventHandler<CommunicateImageEventArgs> AutoEucentricStemImageAvailable;
        public event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged = (a, b) => { };
        public event EventHandler<CommunicateImageEventArgs> AutoFocusStemImageAvailable;
        public event EventHandler<HfwChangedEventArgs> HfwChanged = (a, b) => { };
        public event EventHandler<EventArgs<List<DefocusPoint>>> StemMeasurementUpdated;
        public event EventHandler<EventArgs<TaskExecutionStatus>> OptiStemExecutionStatusChanged;
        public event EventHandler<EventArgs<TaskExecutionStatus>> AutoEucentricTemEftemExecutionStatusChanged;
        public event EventHandler<CommunicateImageEventArgs> AutoEucentricTemEftemImageAvailable;
        public event EventHandler<EventArgs<TaskExecutionStatus>> AutoFocusTemEftemExecutionStatusChanged;
        public event EventHandler<CommunicateImageEventArgs> AutoFocusTemEftemImageAvailable;

        /// <summary>
        /// Each lock guards the remove-then-add of one subscription, so two concurrent subscribe
        /// calls cannot leave a handler attached twice.
        /// </summary>
        private readonly object lockColumnSubscription = new object();
        private readonly object lockStageSubscription = new object();
        private readonly object lockFovSubscription = new object();
        private readonly object lockViewerServiceSubscriprion = new object();
        #endregion
        #region Constructor
        /// <summary>
        /// Order matters here: configuration must be assigned before IsModeSupported(Stem) and
        /// InitMicroscopeInfo, because both read it.
        /// </summary>
        public Microscope(IGetPart parts, IAlignmentCorrections alignmentCorrections,
            ITilingCorrectionsService tilingCorrectionsService, IViewerService viewerService,
            INotificationsService notificationsService, IHealthMonitoringAcquisitionReporter acquisitionReporter,
            IHealthMonitoringStageReporter stageReporter, ITacFactory tacFactory, ITileSetTemplatesService tileSetTemplatesService)
        {
            this.vacuum = parts.GetPart<LoggingVacuum>();
            this.source = parts.GetPart<LoggingSource>();
            this.ompStage = parts.GetPart<LoggingStage>();
            this.ompIllumination = parts.GetPart<LoggingIllumination>();
            this.ompProjection = parts.GetPart<LoggingProjection>();
            this.instrument = parts.GetPart<LoggingInstrument>();
            this.acquisition = parts.GetPart<LoggingAcquisition>();
            this.screen = parts.GetPart<LoggingScreen>();
            this.optics = parts.GetPart<LoggingOptics>();
            this.ompConfiguration = parts.GetPart<LoggingOmpConfiguration>();
            this.ompColumn = parts.GetPart<LoggingColumn>();
            this.detectors = parts.GetPart<LoggingDetectors>();
            this.conversions = parts.GetPart<LoggingConversions>();
            this.configuration = parts.GetPart<LoggingConfiguration>();
            this.ompCalibrations = parts.GetPart<LoggingCalibrations>();
            this.notificationsService = notificationsService;
            // IsModeSupported for STEM reads configuration.StemAvailable; if that read throws, the
            // error is logged, the result is false and no scan part is fetched.
            if (this.IsModeSupported(InstrumentMode.Stem))
            {
                this.scan = parts.GetPart<LoggingScan>();
            }

            this.alignmentCorrections = alignmentCorrections;
            this.tilingCorrectionsService = tilingCorrectionsService;
            this.viewerService = viewerService;
            this.acquisitionReporter = acquisitionReporter;
            this.stageReporter = stageReporter;
            this.tacFactory = tacFactory;
            this.tileSetTemplatesService = tileSetTemplatesService;

            // Runs last so that configuration is available; failures inside it are logged and
            // leave default model and version values.
            InitMicroscopeInfo();
        }
        #endregion

        #region Microscope info
        public Version MicroscopeVersion { get; private set; }

        public string MicroscopeModel { get; private set; }

        #endregion

        /// <summary>
        /// The setter raises IsConnectedChanged only on a real change, so calling Dispose twice
        /// raises the event at most once.
        /// </summary>
        public bool IsConnected
        {
            get => this.isConnected;
            private set
            {
                if (value != this.isConnected)
                {
                    this.isConnected = value;
                    this.OnIsConnectedChanged();
                }
            }
        }

        /// <summary>
        /// Unknown throws before the try block, so the caller sees that exception; any other
        /// failure is logged and turned into false.
        /// </summary>
        public bool IsModeSupported(InstrumentMode mode)
        {
            if (mode == InstrumentMode.Unknown)
            {
                throw new ArgumentOutOfRangeException("mode");
            }
            try
            {
                switch (mode)
                {
                    case InstrumentMode.Eftem:
                        {
                            // A failure while reading the energy filter counts as unsupported
                            // without reaching the outer error log.
                            try
                            {
                                return this.optics.EnergyFilter().Status != EnergyFilterStatus.Unavailable;
                            }
                            catch (Exception)
                            {
                                return false;
                            }
                        }
                    
                    
                    case InstrumentMode.Stem:
                        {
                            // STEM support comes from configuration alone, unlike TEM and EFTEM,
                            // which read the live instrument.
                            return this.configuration.StemAvailable;
                        }
                    
                    case InstrumentMode.Tem:
                        {
                            // TEM counts as supported only when at least one camera passes
                            // IncludeCamerasForTem, so an instrument without such a camera reports
                            // TEM as unsupported.
                            return this.AreAnyCamerasAvailableForMode(mode);
                        }
                }
            }
            catch (Exception ex)
            {
                Log.Error(this, string.Format(Resources.Microscope_IsModeSupported_CouldNotDetermineIfModeIsSupported, mode.ToString()), ex);
            }
            // Reached for any mode outside the switch and after a logged exception.
            return false;
        }

        /// <summary>
        /// Logging on the acquisition part is suspended while cameras are enumerated, and the using
        /// block restores it even when enumeration throws. The EFTEM branch calls
        /// IsModeSupported(Eftem), which reads only the energy filter and so does not call back
        /// here.
        /// </summary>
        public bool AreAnyCamerasAvailableForMode(InstrumentMode mode)
        {
            switch (mode)
            {
                case InstrumentMode.Eftem:
                {
                    using (this.acquisition.SuspendLogging())
                    {
                        // EFTEM needs both an energy filter that is not Unavailable and a camera
                        // whose id is EFTEMCam.
                        return this.IsModeSupported(mode) &&
                               this.acquisition.AvailableCameras.Any(IncludeCamerasForEftem);
                    }
                }
                case InstrumentMode.Tem:
                {
                    using (this.acquisition.SuspendLogging())
                    {
                        return this.acquisition.AvailableCameras.Any(IncludeCamerasForTem);
                    }
                }
                case InstrumentMode.Stem:
                {
                    // This check never reports a STEM camera; STEM support is decided from
                    // configuration in IsModeSupported.
                    return false;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException("mode");
                }
            }
        }

        /// <summary>
        /// Support is checked first, so an unsupported mode reads as inactive. While disconnected,
        /// InstrumentMode is Unknown, so every supported mode also reads as inactive.
        /// </summary>
        public bool IsModeActive(InstrumentMode mode)
        {
            if (!this.IsModeSupported(mode))
            {
                return false;
            }
            switch (mode)
            {
                case InstrumentMode.Eftem:
                {
                    return this.InstrumentMode == InstrumentMode.Eftem;
                }
                case InstrumentMode.Stem:
                {
                        return this.InstrumentMode == InstrumentMode.Stem;
                }
                case InstrumentMode.Tem:
                {
                    return this.InstrumentMode == InstrumentMode.Tem;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException("mode");
                }
            }
        }

        /// <summary>
        /// Raised only from the IsConnected setter, after the field has changed.
        /// </summary>
        private void OnIsConnectedChanged()
        {
            this.IsConnectedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The order matters. IsConnected must be true before the stage subscription and the mode
        /// checks, because the Stage and InstrumentMode getters depend on it. A missing camera for
        /// the active mode tears the partial connection down again, leaving IsConnected false,
        /// before it throws.
        /// </summary>
        public void Connect()
        {
            // A second Connect while connected does nothing and rebuilds none of the objects
            // below.
            if (this.IsConnected)
            {
                return;
            }

            // The corrected stage is the only variant that receives the calibrations part.
            if (TemConfiguration.Current.UseCorrectedStage)
            {
                this.stage = new CorrectedStage(this.ompStage, this.tacFactory, this.ompCalibrations, this.stageReporter);
            }
            else
            {
                this.stage = new SimpleStage(this.ompStage, this.tacFactory, this.stageReporter);
            }

            // Acquisition objects are only built for supported modes. TEM support itself depends
            // on a TEM camera being present, so acquisitionTem stays null without one.
            if (this.IsModeSupported(InstrumentMode.Eftem))
            {
                this.acquisitionEftem = new AcquisitionEftem(this.ompCalibrations, this.tacFactory, IncludeCamerasForEftem, this.ompIllumination,
                    this.ompProjection, this.acquisition, this.screen, this.optics, this.ompConfiguration,
                    this.ompColumn, this.acquisitionReporter);
            }
            if (this.IsModeSupported(InstrumentMode.Stem))
            {
                this.acquisitionStem = new AcquisitionStem(this.ompColumn, this.ompProjection,
                    this.screen, this.optics, this.acquisition,
                    this.scan, this.detectors, this.ompIllumination, this.ompConfiguration, this.conversions,
                    this.ompCalibrations, this.tacFactory, this.acquisitionReporter);
            }
            if (this.IsModeSupported(InstrumentMode.Tem))
            {
                this.acquisitionTem = new AcquisitionTem(this.ompCalibrations, this.tacFactory, IncludeCamerasForTem,
                    this.ompIllumination, this.ompProjection,
                    this.acquisition, this.screen, this.optics, this.ompConfiguration,
                    this.ompColumn, this.acquisitionReporter);
            }
            this.column = new Column(this.vacuum, this.source, this.ompColumn);
            this.projection = new Projection(this.ompProjection);
            this.illumination = new Illumination(this.ompIllumination);
            // Seeding the cache before subscribing means the first ColumnModeChanged compares
            // against values from connect time rather than defaults.
            this.cachedOmpInstrumentMode = instrument.Mode;
            this.cachedOmpMagnificationSeries = ompProjection.MagnificationSeries;

            SubscribeToColumnEvents();
            this.IsConnected = true;
            this.InitStageFunctionality();
            // InstrumentMode returns real values only now that IsConnected is true; while it was
            // false this test would have seen Unknown and passed silently.
            if (this.InstrumentMode == InstrumentMode.Eftem && !this.AreAnyCamerasAvailableForMode(InstrumentMode.Eftem))
            {
                // Dispose resets IsConnected to false and releases the stage before the exception
                // propagates.
                this.Dispose();
                throw new NoCameraForSelectedModeException("EFTEM");
            }
            if (this.InstrumentMode == InstrumentMode.Tem && !this.AreAnyCamerasAvailableForMode(InstrumentMode.Tem))
            {
                this.Dispose();
                throw new NoCameraForSelectedModeException("TEM");
            }
            // InitFovModel throws InvalidOperationException when the stage is missing or no
            // acquisition object exists.
            this.InitFovModel();
            this.InitViewerStuff();
            this.ColdFegAvailableCheck();
        }

        /// <summary>
        /// These public forwarders re-raise events from acquisition tasks as this object's events,
        /// keeping the original sender; with no subscribers they do nothing.
        /// </summary>
        public void TemEftem_NewAutoFocusImageAvailable(object sender, CommunicateImageEventArgs e) => AutoFocusTemEftemImageAvailable?.Invoke(sender, e);

        public void TemEftem_AutoFocusExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e) => AutoFocusTemEftemExecutionStatusChanged?.Invoke(sender, e);

        public void TemEftem_NewAutoEucentricImageAvailable(object sender, CommunicateImageEventArgs e) => AutoEucentricTemEftemImageAvailable?.Invoke(sender, e);

        public void TemEftem_AutoEucentricExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e) => AutoEucentricTemEftemExecutionStatusChanged?.Invoke(sender, e);

        /// <summary>
        /// Passes the STEM defocus measurement list through without copying it.
        /// </summary>
        public void Stem_MeasurementUpdated(object sender, EventArgs<List<DefocusPoint>> e) => StemMeasurementUpdated?.Invoke(sender, e);

        public void Stem_NewAutoFocusImageAvailable(object sender, CommunicateImageEventArgs e) => AutoFocusStemImageAvailable?.Invoke(sender, e);

        public void Stem_NewAutoEucentricImageAvailable(object sender, CommunicateImageEventArgs e) => AutoEucentricStemImageAvailable?.Invoke(sender, e);

        public void Stem_AutoFocusExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e) => AutoFocusStemExecutionStatusChanged?.Invoke(sender, e);

        public void Stem_AutoEucentricExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e) => AutoEucentricStemExecutionStatusChanged?.Invoke(sender, e);


        /// <summary>
        /// Only relays the task's status; this class keeps no OptiSTEM state of its own apart from
        /// the saved settings.
        /// </summary>
        public void Stem_OptiStemExecutionStatusChanged(object sender, EventArgs<TaskExecutionStatus> e) => OptiStemExecutionStatusChanged?.Invoke(sender, e);

        /// <summary>
        /// Reflects the value captured at the end of Connect; it is not re-read afterwards.
        /// </summary>
        public bool IsColdFegFlashingSupported => this.isColdFegSupported;


        /// <summary>
        /// Called only after the mode checks in Connect, so a Connect that throws for a missing
        /// camera leaves the previous value.
        /// </summary>
        private void ColdFegAvailableCheck() => this.isColdFegSupported = this.source.IsColdFegFlashingSupported();

        /// <summary>
        /// The handler is removed and then added again, so repeated calls keep exactly one
        /// subscription.
        /// </summary>
        private void SubscribeToColumnEvents()
        {
            if (ompColumn == null)
            {
                return;
            }
            lock (lockColumnSubscription)
            {
                ompColumn.ColumnModeChanged -= OnColumnModeChanged;
                ompColumn.ColumnModeChanged += OnColumnModeChanged;
            }
        }

        /// <summary>
        /// The null check reads the field, but the subscription goes through the Stage property,
        /// which throws while disconnected; Connect calls this only after IsConnected is true.
        /// </summary>
        private void SubscribeToStageEvents()
        {
            if (this.stage == null)
            {
                return;
            }
            lock (lockStageSubscription)
            {
                Stage.IsMovingChanged -= Stage_IsMovingChanged;
                Stage.IsMovingChanged += Stage_IsMovingChanged;

            }
        }

        /// <summary>
        /// Detaches the three handlers from the previous model before replacing it;
        /// replacementModel must not be null, because its events are subscribed straight away.
        /// </summary>
        private void SubscribeToFovModel(IFovModel replacementModel)
        {
            lock (lockFovSubscription)
            {
                if (this.FovModel != null)
                {
                    this.FovModel.PositionChanged -= FovModel_OnPositionChanged;
                    this.FovModel.SizeChanged -= FovModel_OnSizeChanged;
                    this.FovModel.OrientationChanged -= FovModel_OnOrientationChanged;
                }

                this.FovModel = replacementModel;
                this.FovModel.PositionChanged += FovModel_OnPositionChanged;
                this.FovModel.SizeChanged += FovModel_OnSizeChanged;
                this.FovModel.OrientationChanged += FovModel_OnOrientationChanged;
            }
        }

        /// <summary>
        /// Uses the same remove-then-add pattern, so InitViewerStuff can run on every Connect
        /// without stacking handlers.
        /// </summary>
        private void SubscribeToViewerService()
        {
            if (this.viewerService == null)
            {
                return;
            }
            lock (this.lockViewerServiceSubscriprion)
            {
                this.viewerService.ViewerIsInitializedChanged -= OnViewerIsInitializedChanged;
                this.viewerService.ViewerIsInitializedChanged += OnViewerIsInitializedChanged;
            }
        }

        /// <summary>
        /// Goes through the Stage property, so it must run after IsConnected is set; a null stage
        /// is logged as a warning and is not an error.
        /// </summary>
        private void InitStageFunctionality()
        {
            if (Stage == null)
            {
                LogMissingMicroscopeObject(typeof(IStage));
                return;
            }
            this.SubscribeToStageEvents();
        }


        /// <summary>
        /// Relays the stage's moving flag change through OnIsStageMovingChanged, which drops it
        /// while disconnected.
        /// </summary>
        private void Stage_IsMovingChanged(object sender, EventArgs ev) => OnIsStageMovingChanged();

        /// <summary>
        /// Returns null when the column has no C2 aperture mechanism; reads the column field
        /// directly, without the connection check.
        /// </summary>
        public IList<IAperture> C2Apertures => this.column.ApertureMechanisms
            .FirstOrDefault(x => x.Id == ApertureMechanismId.C2)?.Apertures;


        /// <summary>
        /// Stage movement events arriving after a disconnect are swallowed.
        /// </summary>
        private void OnIsStageMovingChanged()
        {
            if (IsConnected)
            {
                IsStageMovingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Stage_StageGeometryChanged(object sender, EventArgs e)
        {
            this.OnStageGeometryChanged();
        }

        public event EventHandler StageGeometryChanged;

        private void OnStageGeometryChanged()
        {
            StageGeometryChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the shift helpers, the FOV model and view model, and a watcher that polls
        /// instrument state at the configured interval, then starts the watcher loop. The watcher
        /// is fed alignment-correction changes and stage positions.
        /// </summary>
        private void InitFovModel()
        {
            // && binds tighter than ||, so this throws when the stage is null or when all three
            // acquisition objects are null; one non-null acquisition is enough.
            if (this.Stage == null || this.AcquisitionEftem == null && this.AcquisitionStem == null && this.AcquisitionTem == null)
            {
                throw new InvalidOperationException(Resources.Microscope_InitFovModel_StageOrCameraDetectorMayNotBeAvailable);
            }

            // The three shift sources combine the projection and illumination parts with
            // calibrations; GetImageShift and GetBeamShift read from this object afterwards.
            this.imageShifts = new FovShifts(new ImageBeamShift(this.ompProjection, ompCalibrations),
                new ImageShift(this.ompProjection, ompCalibrations), new BeamShift(this.ompIllumination, ompCalibrations));

            var fovModel = new FovModel(this.Stage, this.AcquisitionEftem, this.AcquisitionStem,
                this.AcquisitionTem, this, this.ompCalibrations, this.alignmentCorrections,
                this.imageShifts, this.tileSetTemplatesService);
            // Replaces and re-subscribes any model left from an earlier connection.
            SubscribeToFovModel(fovModel);
            FovViewModel = new FovViewModel(this, this.AcquisitionEftem,
                this.AcquisitionStem, this.AcquisitionTem);

            var microscopeStateFactory = new MicroscopeStateFactory(this.instrument,
                this.ompIllumination, this.ompProjection, this.acquisition, this.ompColumn);
            var microscopeWatcher = new MicroscopeWatcher(microscopeStateFactory, 
                fovModel, TemConfiguration.Current.OmpPollingInterval);


            // A change in alignment corrections is reported to the watcher as an optics change.
            this.alignmentCorrections.AlignmentCorrectionsChanged += (sender, e) =>
                microscopeWatcher.OpticsChange();

            // Each stage position change is handed straight to the watcher with the new position.
            this.Stage.CurrentStagePositionChanged += (sender, e) =>
                microscopeWatcher.StagePositionChange(e.NewPosition);

            // A connection failure seen by the watcher marks this microscope as disconnected.
            microscopeWatcher.MicroscopeConnectionFailed += MicroscopeWatcher_MicroscopeConnectionFailed;
            
            this.microscopeWatcherTask = new LongRunningTask();
            // The watch loop runs on its own long-running task until that task is disposed.
            microscopeWatcherTask.Start(microscopeWatcher.Watch, true);

        }


        /// <summary>
        /// FOV model position changes are published as CurrentStagePositionChanged.
        /// </summary>
        private void FovModel_OnPositionChanged(object sender, PositionEventArgs e)
        {
            OnCurrentStagePositionChanged(new StagePositionChangedEventArgs(e.Position));
        }

        private void OnCurrentStagePositionChanged(StagePositionChangedEventArgs ev)
        {
            CurrentStagePositionChanged?.Invoke(this, ev);
        }

        /// <summary>
        /// A size change raises HfwChanged and also refreshes the viewer's FOV label and state.
        /// </summary>
        private void FovModel_OnSizeChanged(object sender, FieldSizeEventArgs e)
        {
            OnHfwChanged();
            SetFovDisplayProperties();
        }

        /// <summary>
        /// The width of the current FOV is passed in meters and rebuilt as a Length.
        /// </summary>
        private void OnHfwChanged()
        {
            HfwChanged?.Invoke(this, new HfwChangedEventArgs(Length.FromMeters(this.FovModel.CurrentFov.Width.Meters)));
        }

        /// <summary>
        /// An orientation change raises HfwChanged only and does not refresh the viewer display.
        /// </summary>
        private void FovModel_OnOrientationChanged(object sender, OrientationEventArgs e)
        {
            OnHfwChanged();
        }


        /// <summary>
        /// Returns early until the viewer is initialized; OnViewerIsInitializedChanged calls this
        /// again once it is. The label colour is passed for both colour arguments.
        /// </summary>
        private void SetFovDisplayProperties()
        {
            if (!this.viewerService.ViewerIsInitialized)
            {
                return;
            }
            var color = this.FovViewModel.LabelColor;
            this.viewerService.SetFovLabel(this.FovViewModel.Label, color, color);
            this.viewerService.SetFovState(this.FovViewModel.State);
        }

        /// <summary>
        /// Subscribing before the first display update means a viewer that initializes later still
        /// gets the label and state.
        /// </summary>
        private void InitViewerStuff()
        {
            this.SubscribeToViewerService();
            this.SetFovDisplayProperties();
        }

        private void OnViewerIsInitializedChanged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<bool> e)
        {
            this.SetFovDisplayProperties();
        }

        /// <summary>
        /// Only the camera with id EFTEMCam counts for EFTEM.
        /// </summary>
        private static bool IncludeCamerasForEftem(ICameraDetector camera)
        {
            return camera.Id == Detector.EFTEMCam;
        }

        /// <summary>
        /// TEM accepts every camera that is not the EFTEM camera and that CameraIsNotFluScreen
        /// accepts.
        /// </summary>
        private static bool IncludeCamerasForTem(ICameraDetector camera)
        {
            return !IncludeCamerasForEftem(camera) && CameraIsNotFluScreen(camera);
        }

        /// <summary>
        /// A camera with a null name is rejected. The name test ignores case, so a camera named
        /// "Cam1 FluScreen" becomes "cam1 fluscreen" and is excluded.
        /// </summary>
        private static bool CameraIsNotFluScreen(ICameraDetector camera)
        {
            return camera.Id != Detector.FluCam && camera.Name != null &&
                   !camera.Name.ToLower().Contains("flucam") && !camera.Name.ToLower().Contains("fluscreen");
        }

        /// <summary>
        /// Removes the column, viewer, FOV model and stage handlers, disposes the stage and the
        /// watcher task, then resets the connection. Connect calls it on a missing camera, and
        /// Disconnect calls it.
        /// </summary>
        public void Dispose()
        {
            this.ompColumn.ColumnModeChanged -= OnColumnModeChanged;
            this.viewerService.ViewerIsInitializedChanged -= OnViewerIsInitializedChanged;
            if (this.FovModel != null)
            {
                this.FovModel.PositionChanged -= FovModel_OnPositionChanged;
                this.FovModel.SizeChanged -= FovModel_OnSizeChanged;
                this.FovModel.OrientationChanged -= FovModel_OnOrientationChanged;
            }
            if (this.stage != null)
            {
                this.stage.IsMovingChanged -= Stage_IsMovingChanged;
                this.stage.Dispose();
            }
            // Nulling the stage and the watcher task lets a later Connect build fresh ones.
            this.stage = null;
            
            this.microscopeWatcherTask?.Dispose();
            this.microscopeWatcherTask = null;

            // Set before the acquisition fields are cleared; from here on the guarded getters
            // throw.
            this.IsConnected = false;
            this.acquisitionEftem = null;
            this.acquisitionStem = null;
            this.acquisitionTem = null;
            this.column = null;
        }

        /// <summary>
        /// After this, IsConnected is false, so a later Connect runs in full again.
        /// </summary>
        public void Disconnect()
        {
            this.Dispose();
        }

        public event EventHandler InstrumentModeChanged;

        /// <summary>
        /// Both values are read and logged on every column mode event. InstrumentModeChanged fires
        /// once if either value differs from its cached copy; for example, a new magnification
        /// series with an unchanged mode still fires once.
        /// </summary>
        private void OnColumnModeChanged(object sender, EventArgs e)
        {
            bool changed = false;
            var columnMode = this.instrument.Mode;
            var magnificationSeries = this.ompProjection.MagnificationSeries;
            Log.Info(this,
                $"OnColumnModeChanged({columnMode}, {magnificationSeries}, {this.ompIllumination.CondenserMode})");

            if (this.cachedOmpInstrumentMode != columnMode)
            {
                this.cachedOmpInstrumentMode = columnMode;
                changed = true;
            }

            if (this.cachedOmpMagnificationSeries != magnificationSeries)
            {
                this.cachedOmpMagnificationSeries = magnificationSeries;
                changed = true;
            }
            if(changed)
            {
                Log.Info(this,$"Microscope.InstrumentModeChanged({columnMode}, {magnificationSeries})");
                this.InstrumentModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Combines the instrument's mode and the magnification series into one mode; Unknown while
        /// disconnected, without throwing.
        /// </summary>
        public InstrumentMode InstrumentMode
        {
            get
            {
                if (!this.isConnected)
                {
                    return InstrumentMode.Unknown;
                }
                else
                {
                    return OmpConvert.FromOmpToMapsInstrumentMode(this.instrument.Mode,
                        this.ompProjection.MagnificationSeries);
                }
            }
        }

        /// <summary>
        /// Falls back to TwoLenses while disconnected.
        /// </summary>
        public CondenserMode CondenserMode
        {
            get
            {
                if (!this.isConnected)
                {
                    return CondenserMode.TwoLenses;
                }
                else
                {
                    return OmpConvert.FromOmpToMapsCondenserMode(this.ompIllumination.CondenserMode);
                }
            }
        }

        /// <summary>
        /// Falls back to ThreeLenses while disconnected.
        /// </summary>
        public CondenserLensSystem CondenserLensSystem
        {
            get
            {
                if (!this.isConnected)
                {
                    return CondenserLensSystem.ThreeLenses;
                }
                else
                {
                    return OmpConvert.FromOmpToMapsCondenserLensSystem(this.configuration.CondenserLensSystem);
                }
            }
        }

        /// <summary>
        /// Throws while disconnected and returns null when no EFTEM acquisition object was built.
        /// </summary>
        public IEnergyFilter EnergyFilter
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.acquisitionEftem?.EnergyFilter;
            }
        }

        public bool IsEnergyFilterAvailable
        {
            get
            {
                // InstrumentMode is Unknown while disconnected, so this short-circuits to false
                // before EnergyFilter could throw.
                return this.InstrumentMode == InstrumentMode.Eftem && this.EnergyFilter != null &&
                       this.EnergyFilter.IsSlitAvailable;
            }
        }

        /// <summary>
        /// Throws while disconnected, even though the field may still be set.
        /// </summary>
        public IStage Stage
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.stage;
            }
        }

        public IFovModel FovModel { get; private set; }

        /// <summary>
        /// Supplies the label, label colour and state pushed to the viewer by
        /// SetFovDisplayProperties.
        /// </summary>
        private FovViewModel FovViewModel { get; set; }

        /// <summary>
        /// Each acquisition getter throws while disconnected and may return null when its mode was
        /// unsupported at Connect.
        /// </summary>
        public IAcquisitionTemEftem AcquisitionEftem
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.acquisitionEftem;
            }
        }

        public IAcquisitionStem AcquisitionStem
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.acquisitionStem;
            }
        }

        public IAcquisitionTemEftem AcquisitionTem
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.acquisitionTem;
            }
        }

        /// <summary>
        /// Only TEM and EFTEM share this acquisition interface; STEM, Unknown and any other value
        /// throw ArgumentException.
        /// </summary>
        public IAcquisitionTemEftem GetAcquisitionForMode(InstrumentMode mode)
        {
            switch (mode)
            {
                case InstrumentMode.Eftem:
                    return this.AcquisitionEftem;
                
                case InstrumentMode.Tem:
                    return this.AcquisitionTem;
                
            }

            throw new ArgumentException();
        }
        
        public IColumn Column
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.column;
            }
        }

        public IProjection Projection
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.projection;
            }
        }

        public IIllumination Illumination
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.illumination;
            }
            }

        /// <summary>
        /// A null height skips the move. Otherwise only Z is set and every other axis stays null.
        /// The field is used directly, so this runs only on paths that have already checked the
        /// connection.
        /// </summary>
        private void SetStageZHeight(double? stageZ)
        {
            if (stageZ != null)
            {
                this.stage.MoveTo(new Position(null, null, stageZ.Value, null, null, null),0);
            }
        }

        /// <summary>
        /// Chooses the branch from the instrument's current mode, not from the parameter type. When
        /// read-back values match, only the settings that need no normalization are applied. A mode
        /// outside the three cases skips optics and applies only Z.
        /// </summary>
        public void SetupMicroscope(ITemAcquisitionParameters acqParams)
        {
            this.ThrowIfNotConnected();

            switch (this.InstrumentMode)
            {
                case InstrumentMode.Tem:
                    if (!AreMicroscopeParametersSyncedWithMicroscope(acqParams))
                    {
                        // A mismatch runs the full optics setup with normalization.
                        this.acquisitionTem.SetOpticsAndNormalize(acqParams as IAcquisitionParametersTemEftem, false);
                    }
                    else
                    {
                        this.acquisitionTem.SetParametersThatDoNotRequireNormalization(
                            acqParams as IAcquisitionParametersTemEftem);
                    }

                    break;
                case InstrumentMode.Eftem:
                    if (!AreMicroscopeParametersSyncedWithMicroscope(acqParams))
                    {
                        this.acquisitionEftem.SetOpticsAndNormalize(acqParams as IAcquisitionParametersTemEftem, false);
                    }
                    else
                    {
                        this.acquisitionEftem.SetParametersThatDoNotRequireNormalization(
                            acqParams as IAcquisitionParametersTemEftem);
                    }
                    break;
                
                case InstrumentMode.Stem:
                    if (!AreMicroscopeParametersSyncedWithMicroscope(acqParams))
                    {
                        this.acquisitionStem.SetOpticsAndNormalize(acqParams as IAcquisitionParametersStem, false);
                    }
                    else
                    {
                        this.acquisitionStem.SetParametersThatDoNotRequireNormalization(
                            acqParams as IAcquisitionParametersStem);
                    }

                    break;
            }

            // Z is applied after the optics in every branch, including a mode the switch does not
            // handle.
            SetStageZHeight(acqParams.StageZ);
        }

        public void SetNotificationPipeline(INotificationPipeline pipeline)
        {
            this.notificationPipeline = pipeline;
        }

        /// <summary>
        /// Reads the live values, compares them and posts a warning saying whether normalization is
        /// skipped or starting. True means the caller takes the lighter path.
        /// </summary>
        private bool AreMicroscopeParametersSyncedWithMicroscope(ITemAcquisitionParameters acquisitionParameters)
        {
            ITemAcquisitionParameters parametersFromMicroscope =
                LoadParametersFromMicroscope(this.InstrumentMode) as ITemAcquisitionParameters;

            var areEqual = CheckEqualityOfRelevantParameters(acquisitionParameters, parametersFromMicroscope);

            this.notificationsService.NotifyWarning(this.notificationPipeline,
                areEqual ? "Normalization skipped." : "Normalization starting.", true);

            return areEqual;
        }

        /// <summary>
        /// Builds a fresh parameter object of the concrete type the comparison expects:
        /// AcquisitionParametersTem, AcquisitionParametersEftem or AcquisitionParametersStem. Every
        /// value is read through connection-checked getters.
        /// </summary>
        private Maps.Plugins.Interfaces.IAcquisitionParameters LoadParametersFromMicroscope(InstrumentMode mode)
        {
            switch (mode)
            {
                case InstrumentMode.Eftem:
                case InstrumentMode.Tem:
                {
                        IAcquisitionParametersTemEftem parameters;
                        IAcquisitionTemEftem acquisition;
                        if (mode == InstrumentMode.Tem)
                        {
                            parameters = new AcquisitionParametersTem();
                            acquisition = this.AcquisitionTem;
                        }
                        else
                        {
                            parameters = new AcquisitionParametersEftem();
                            acquisition = this.AcquisitionEftem;
                        }
                        // The TEM and EFTEM paths fill the same fields and differ only in which
                        // acquisition object and parameter class are used.
                        parameters.CameraName = acquisition.CurrentCamera;
                        parameters.Focus = acquisition.CurrentFocus;
                        parameters.ObjectiveExcitation = acquisition.CurrentObjectiveExcitation;
                        parameters.MagnificationMode = acquisition.CurrentMagnification.MagnificationMode;
                        parameters.Magnification = acquisition.CurrentMagnification.MagnificationValue;
                        parameters.ProbeMode = acquisition.CurrentProbeMode;
                        parameters.SpotSize = acquisition.CurrentSpotSize;
                        parameters.SelectedC2ApertureDiameter = acquisition.CurrentC2ApertureDiameter;
                        return parameters;
                }
                case InstrumentMode.Stem:
                    return new AcquisitionParametersStem
                    {
                            CameraLength = this.AcquisitionStem.CurrentCameraLength,
                            IntensityFocus = this.AcquisitionStem.CurrentIntensityFocus,
                            IntensityLens = this.AcquisitionStem.CurrentIntensityLens,
                            ObjectiveFocus = this.AcquisitionStem.CurrentObjectiveFocus,
                            ObjectiveExcitation = this.AcquisitionStem.CurrentObjectiveExcitation,
                            ScanFieldOfView = this.AcquisitionStem.CurrentFullScanFieldOfView.Width.Meters,
                            ScanRotation = this.AcquisitionStem.CurrentScanRotation,
                             SpotSize = this.AcquisitionStem.CurrentSpotSize,
                             StemMagnificationMode = this.AcquisitionStem.CurrentMagnificationModeStem
                    };
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Different runtime types are unequal at once; for example, TEM parameters against EFTEM
        /// parameters return false with no warnings. Otherwise every field is compared, so each
        /// mismatch gets its own warning instead of stopping at the first one.
        /// </summary>
        private bool CheckEqualityOfRelevantParameters(ITemAcquisitionParameters params1,
            ITemAcquisitionParameters params2)
        {
            if (params1.GetType() != params2.GetType())
            {
                return false;
            }
            var spotSizeEqual = params1.SpotSize == params2.SpotSize;
            if (!spotSizeEqual)
            {
                this.notificationsService.NotifyWarning(this.notificationPipeline,
                    string.Format("Spot sizes are not equal. {0} NEQ {1}", params1.SpotSize, params2.SpotSize), true);
            }
            if (params1 is IAcquisitionParametersTemEftem acquisitionParams1)
            {
                var acquisitionParams2 = params2 as IAcquisitionParametersTemEftem;
                var selectedApertureSizeEqual = false;
                // The aperture counts as equal only when both diameters are present and equal. A
                // missing diameter on either side counts as a mismatch and posts no warning of its
                // own.
                if (acquisitionParams1.SelectedC2ApertureDiameter != null &&
                    acquisitionParams2.SelectedC2ApertureDiameter != null)
                {
                    selectedApertureSizeEqual = acquisitionParams1.SelectedC2ApertureDiameter.Value.Equals(acquisitionParams2.SelectedC2ApertureDiameter.Value);
                }
                var magnificationModeEqual =
                    acquisitionParams1.MagnificationMode == acquisitionParams2.MagnificationMode;
                if (!magnificationModeEqual)
                {
                    this.notificationsService.NotifyWarning(this.notificationPipeline,
                        string.Format(
                            "Magnification modes are not equal. {0} NEQ {1}", acquisitionParams1.MagnificationMode
                            , acquisitionParams2.MagnificationMode), true);
                }
                // Tolerance is double.Epsilon, so this amounts to exact equality; 1000 against
                // 1000.0000001 differ by 1e-7 and count as unequal.
                var magnificationEqual =
                    Math.Abs(acquisitionParams1.Magnification.Value - acquisitionParams2.Magnification.Value) <
                    double.Epsilon;
                if (!magnificationEqual)
                {
                    this.notificationsService.NotifyWarning(this.notificationPipeline,
                        string.Format(" Magnification not equal. {0} NEQ {1}",
                            acquisitionParams1.Magnification, acquisitionParams2.Magnification), true);
                }
                var cameraNameEqual = acquisitionParams1.CameraName == acquisitionParams2.CameraName;
                if (!cameraNameEqual)
                {
                    this.notificationsService.NotifyWarning(this.notificationPipeline," CameraName not equal. "
                                                                                      + acquisitionParams1.CameraName + " NEQ "
                                                                                      + acquisitionParams2.CameraName, true);
                }
                var probeModeEqual = acquisitionParams1.ProbeMode == acquisitionParams2.ProbeMode;
                if (!probeModeEqual)
                {
                    this.notificationsService.NotifyWarning(this.notificationPipeline,
                        string.Format(" ProbeMode not equal. {0} NEQ {1}",
                            acquisitionParams1.ProbeMode, acquisitionParams2.ProbeMode), true);
                }
                // All six checks must hold for normalization to be skipped.
                return spotSizeEqual && selectedApertureSizeEqual && magnificationModeEqual && magnificationEqual &&
                       cameraNameEqual && probeModeEqual;
            }
            // STEM compares spot size, magnification mode, scan field of view and camera length;
            // focus, intensity, excitation and rotation are loaded but not compared.
            if (params1 is IAcquisitionParametersStem acquisitionParamsStem1)
            {
                var acquisitionParamsStem2 = params2 as AcquisitionParametersStem;
                var scanMagModeEqual = acquisitionParamsStem1.StemMagnificationMode ==
                                       acquisitionParamsStem2.StemMagnificationMode;
                if (!scanMagModeEqual)
                {
                    this.notificationsService.NotifyWarning(this.notificationPipeline,
                        string.Format(
                            "Stem magnification modes are not equal. {0} NEQ {1}", acquisitionParamsStem1.StemMagnificationMode
                            , acquisitionParamsStem2.StemMagnificationMode), true);
                }
                var fovEqual = Math.Abs(acquisitionParamsStem1.ScanFieldOfView.Value -
                                        acquisitionParamsStem2.ScanFieldOfView.Value) < double.Epsilon;
                if(!fovEqual)
                {
                    this.notificationsService.NotifyWarning(this.notificationPipeline, 
                        string.Format("Scan field of views are not equal. {0} NEQ {1}", 
                            acquisitionParamsStem1.ScanFieldOfView,acquisitionParamsStem2.ScanFieldOfView), true);
                }
                var camLengthsEqual = Math.Abs(acquisitionParamsStem1.CameraLength.Value -
                                               acquisitionParamsStem2.CameraLength.Value) < double.Epsilon;
                if (!camLengthsEqual)
                {
                    this.notificationsService.NotifyWarning(this.notificationPipeline, 
                        string.Format("Camera lengths are not equal. {0} NEQ {1}", 
                            acquisitionParamsStem1.CameraLength,acquisitionParamsStem2.CameraLength), true);
                }
                return spotSizeEqual && scanMagModeEqual && fovEqual &&
                       camLengthsEqual;
            }
            // Reached when the parameters belong to neither parameter family.
            throw new ArgumentException();
        }
        
        /// <summary>
        /// Guards against a second MoveToTile starting while one is still inside FovModel.MoveTo.
        /// </summary>
        private void ThrowIfAsyncMoveAlreadyActive()
        {
            if (this.moveToTileRunning)
            {
                throw new InvalidOperationException(Resources
                    .TemAcquisitionJobEngine_ThrowIfAsyncMoveAlreadyActive_OnlyOneParallelStageMoveTaskAllowed);
            }
        }

        /// <summary>
        /// True only while FovModel.MoveTo runs inside MoveToTile; the finally block there always
        /// resets it.
        /// </summary>
        private bool moveToTileRunning;

        /// <summary>
        /// Cancellation is checked once, before the move. Tile coordinates are cast to int for the
        /// calculator, and the stage-limit check runs before the move so a failure can be
        /// explained. Settling time is 0 when no parameters are given.
        /// </summary>
        public void MoveToTile(ITilePositionCalculator calculator, TileCoordinates tileCoord, ITemAcquisitionParameters acquisitionParameters,CancellationToken cancelToken)
        {
            ThrowIfAsyncMoveAlreadyActive();

            if(cancelToken.IsCancellationRequested)
            {
                return;
            }
            var pos = calculator.CalcTilePosition((int)tileCoord.Column, (int)tileCoord.Row);
            var tileInStageLimits = TileIsInsideStageLimits(pos);
            try
            {
                var settlingTimeMs = acquisitionParameters?.StageSettlingTime ?? 0;
                moveToTileRunning = true;
                this.FovModel.MoveTo(pos, null, settlingTimeMs);
                
            }
            catch (TaskFailedException ex)
            {
                // A failure on a tile inside the limits may be rethrown with an added hint; a tile
                // outside the limits always rethrows the original exception.
                if (tileInStageLimits)
                {
                    ThrowWrappedExceptionIfApplicable(ex);
                }

                // Rethrowing with throw keeps the original stack trace.
                throw;
            }
            finally
            {
                moveToTileRunning = false;
            }
        }

        /// <summary>
        /// Only the message is lower-cased before the match, so the resource text matches only if
        /// it is itself in lower case. On a match, a new TaskFailedException carries the extended
        /// message with the original as its inner exception.
        /// </summary>
        private static void ThrowWrappedExceptionIfApplicable(Exception ex)
        {
            if (!string.IsNullOrEmpty(ex.Message) &&
                ex.Message.ToLower()
                    .Contains(Resources.TemAcquisitionJobEngine_ThrowWrappedExceptionIfApplicable_FailedToMoveToPosition))
            {
                throw new TaskFailedException(ex.Message
                                              +
                                              Resources
                                                  .TemAcquisitionJobEngine_ThrowWrappedExceptionIfApplicable_PlaceTileSetCloserToStageCenter,
                    ex);
            }
        }

        /// <summary>
        /// Both X and Y must be set, and the bounds are inclusive; with xMin -1 mm and xMax 1 mm, a
        /// tile at X = 1 mm is inside. A failure while reading the limits is logged and counts as
        /// outside.
        /// </summary>
        private bool TileIsInsideStageLimits(Position tilePos)
        {
            bool r = false;
            try
            {
                var stageLimitsHelper = new StageLimitsHelper();
                Length xMin, xMax, yMin, yMax;
                stageLimitsHelper.FindLimitsMinMax(this.Stage.StageLimits, out xMin, out xMax, out yMin, out yMax);

                r = tilePos.X != null && tilePos.Y != null &&
                       tilePos.X.Value >= xMin && tilePos.X.Value <= xMax &&
                       tilePos.Y.Value >= yMin && tilePos.Y.Value <= yMax;

            }
            catch (Exception ex)
            {
                Log.Error(this, Resources
                    .TemAcquisitionJobEngine_TileIsInsideStageLimits_InsideStageLimitsCheckFailed, ex);
            }

            return r;
        }

        /// <summary>
        /// Defaults are set first, so a failed read leaves "(unknown)" and an empty Version.
        /// </summary>
        private void InitMicroscopeInfo()
        {
            this.MicroscopeVersion = new Version();
            this.MicroscopeModel = "(unknown)";
            this.InitMicroscopeModel();
            this.InitMicroscopeVersion();
        }

        /// <summary>
        /// A product version string that Version cannot parse throws here, is logged and leaves the
        /// default.
        /// </summary>
        private void InitMicroscopeVersion()
        {
            try
            {
                var version = this.configuration.ProductVersion;
                this.MicroscopeVersion = new Version(version);
            }
            catch (Exception ex)
            {
                Log.Error(this, Resources.Microscope_InitMicroscopeVersion_UnableToGetTemServerVersion, ex);
            }
        }

        /// <summary>
        /// The product family is tried first, then the registry value; Registry.GetValue gives null
        /// for a missing key, which ?. handles. An empty result keeps "(unknown)".
        /// </summary>
        private void InitMicroscopeModel()
        {
            try
            {
                var modelString = this.configuration.ProductFamily.ToString();

                if (string.IsNullOrEmpty(modelString))
                {
                    modelString = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Rendario\Configuration", @"Microscope Type", "")?.ToString();
                }

                if (!string.IsNullOrEmpty(modelString))
                {
                    this.MicroscopeModel = modelString;
                }
            }
            catch (Exception ex)
            {
                Log.Error(this, Resources.Microscope_InitMicroscopeModel_UnableToGetTemMicroscopeModel, ex);
            }

        }

        /// <summary>
        /// Used by every guarded getter and by SetupMicroscope.
        /// </summary>
        private void ThrowIfNotConnected()
        {
            if (!this.IsConnected)
            {
                throw new InvalidOperationException(Resources.Microscope_ThrowIfNotConnected_InstrumentNotConnected);
            }
        }

        /// <summary>
        /// Static, so it logs under the Microscope type rather than an instance.
        /// </summary>
        private static void LogMissingMicroscopeObject(Type type)
        {
            Log.Warning(typeof(Microscope), $"No {type} available");
        }

        /// <summary>
        /// Marks the microscope disconnected, which raises IsConnectedChanged, and stops the
        /// watcher loop; the other objects stay in place until Dispose.
        /// </summary>
        private void MicroscopeWatcher_MicroscopeConnectionFailed(object sender, EventArgs e)
        {
            this.IsConnected = false;
            this.microscopeWatcherTask.Dispose();
        }

        /// <summary>
        /// Every failure, including the InvalidOperationException from Column while disconnected,
        /// is logged and returned as false.
        /// </summary>
        public bool OpenColumnValves()
        {
            try
            {
                this.Column.OpenColumnValves();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(this, "Opening of column valves failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Works like OpenColumnValves: failures are logged and returned as false.
        /// </summary>
        public bool CloseColumnValves()
        {
            try
            {
                this.Column.CloseColumnValves();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(this, "Closing of column valves failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Looks up the correction for the given context and does not depend on the connection
        /// state.
        /// </summary>
        public AlignmentCorrection GetAlignmentCorrections(FovContext fovContext)
        {
            return this.alignmentCorrections.GetAlignmentCorrection(fovContext);
        }

        /// <summary>
        /// Reads the live context through the FOV model, which exists only after a Connect has
        /// reached InitFovModel.
        /// </summary>
        public FovContext GetCurrentFovContext()
        {
            return this.FovModel.ReadCurrentFovContextFromMicroscope();
        }

        /// <summary>
        /// Returns a zero shift until InitFovModel has created the shift helpers.
        /// </summary>
        public Point GetImageShift(FovContext fovContext)
        {
            return this.imageShifts?.GetImageShift(fovContext) ?? new Point(0, 0);
        }

        /// <summary>
        /// Falls back to a zero shift in the same way as GetImageShift.
        /// </summary>
        public Point GetBeamShift(FovContext fovContext)
        {
            return this.imageShifts?.GetBeamShift(fovContext) ?? new Point(0, 0);
        }

        public TilingCorrection GetTilingCorrection(TilingCorrectionKey tilingCorrectionKey)
        {
            return this.tilingCorrectionsService.GetCorrection(tilingCorrectionKey);
        }

        /// <summary>
        /// Illumination throws while disconnected. Parameters of another type are stored as null,
        /// so a later restore reapplies only the stigmator.
        /// </summary>
        public void SaveOptiStemSettings(Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters)
        {
            this.savedCondenserStigmator = this.Illumination.CondenserStigmator;
            this.savedOptiStemParameters = acquisitionParameters as AcquisitionParametersStem;
        }

        /// <summary>
        /// The stigmator is always written back. Saved STEM parameters go through SetupMicroscope,
        /// so the read-back comparison decides whether normalization runs again.
        /// </summary>
        public void RestoreOptiStemSettings()
        {
            this.Illumination.CondenserStigmator = this.savedCondenserStigmator;
            if (this.savedOptiStemParameters != null)
            {
                this.SetupMicroscope(this.savedOptiStemParameters);
            }
        }
    }
}
