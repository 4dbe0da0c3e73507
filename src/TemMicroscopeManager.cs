/*
 * Wraps one microscope abstraction behind the plugin's microscope, interoperability, descriptor
 * and stage-geometry interfaces. The constructor subscribes to the microscope's stage-moving,
 * geometry, position and HFW events and then connects. After connecting it subscribes to
 * connection and mode events, so later microscope changes are re-raised with the manager as
 * sender. Stage moves and image grabs check X/Y against StageLimits and run under the system lock
 * for the caller's key. Acquired TEM, EFTEM or STEM images are saved to a temporary file whose
 * path is returned. ApplyMicroscopeSettings copies the live optics into the parameters cached for
 * a tile layer, choosing TEM or STEM by which cache knows the layer.
 */
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
	/// <summary>
	/// Nearly every member delegates to the microscope field. The only state it keeps itself is
	/// connectionState, the status list and the injected services.
	/// </summary>
	public class TemMicroscopeManager : ITemMicroscopeManager, Maps.Plugins.Interfaces.IMicroscopeManager, Maps.Plugins.Interfaces.IPluginInteroperability, Maps.Plugins.Interfaces.IPluginDescriptor, Maps.Plugins.Interfaces.IStageLimitsGeometry, Maps.Plugins.Interfaces.IStageGeometry
	{
		private const string LogOriginator = "TemMicroscopeManager";

		/// <summary>
		/// Lock(key) returns a disposable that is held around every stage move and image
		/// acquisition here.
		/// </summary>
		private readonly Maps.Plugins.Interfaces.Services.ISystemLockService systemLockService;
		/// <summary>
		/// The single source of hardware state. It is assigned once in the constructor, and every
		/// property and acquisition reads it live.
		/// </summary>
		private readonly Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.IMicroscope microscope;

		/// <summary>
		/// Used only by MoveToAsync to run the locked move off the caller's thread.
		/// </summary>
		private readonly IBackgroundRunnable backgroundTask;
		/// <summary>
		/// Passed through to the digital rotation correction applied to acquired images.
		/// </summary>
		private readonly Maps.Plugins.Interfaces.Services.IImageProcessingService imageProcessingService;
		/// <summary>
		/// A layer counts as a TEM layer exactly when this cache returns non-null parameters for
		/// it. TEM is checked before STEM, so it wins if both caches know the layer.
		/// </summary>
		private readonly Maps.Plugins.Services.Layers.DataCache.ILayerDataCache<AcquisitionParametersTem> tileLayerDataCacheTem;
		private readonly Maps.Plugins.Services.Layers.DataCache.ILayerDataCache<AcquisitionParametersStem> tileLayerDataCacheStem;

		/// <summary>
		/// Runs only while connected. The IsConnectedChanged handler is removed before Disconnect
		/// is called, so this disconnect never reaches OnIsConnectedChanged and ConnectionState is
		/// left unchanged. The stage, HFW, position and mode subscriptions stay attached.
		/// </summary>
		public void Disconnect()
		{
			if (microscope != null && microscope.IsConnected)
			{
				microscope.IsConnectedChanged -= Microscope_IsConnectedChanged;
				microscope.Disconnect();
			}
		}

		/// <summary>
		/// The stage, position and HFW handlers are attached before connecting. The connection and
		/// mode handlers are attached only after Connect returns.
		/// </summary>
		public TemMicroscopeManager(
			System.Guid pluginGuid,
			Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.IMicroscope microscope,
			Maps.Plugins.Services.Layers.DataCache.ILayerDataCache<AcquisitionParametersTem> tileLayerDataCacheTem,
			Maps.Plugins.Services.Layers.DataCache.ILayerDataCache<AcquisitionParametersStem> tileLayerDataCacheStem,
			Maps.Plugins.Interfaces.Services.ISystemLockService systemLockService,
			Maps.Plugins.Interfaces.Services.IImageProcessingService imageProcessingService,
			IBackgroundRunnable backgroundTask)
		{
			PluginGuid = pluginGuid;
			this.systemLockService = systemLockService;
			this.imageProcessingService = imageProcessingService;
			StatusList = new System.Collections.ObjectModel.ObservableCollection<Maps.Plugins.Interfaces.MicroscopeMessage>();

			this.tileLayerDataCacheTem = tileLayerDataCacheTem;
			this.tileLayerDataCacheStem = tileLayerDataCacheStem;

			this.microscope = microscope;
			this.microscope.IsStageMovingChanged += Stage_IsMovingChanged;
			this.microscope.StageGeometryChanged += Stage_StageGeometryChanged;
			this.microscope.CurrentStagePositionChanged += Microscope_CurrentStagePositionChanged;
			this.microscope.HfwChanged += Microscope_HfwChanged;
			this.backgroundTask = backgroundTask;

			// If Connect throws, the exception leaves the constructor with ConnectionState still
			// at Connecting.
			InitializeAndConnect();
		}

		private void InitializeAndConnect()
		{
			SetConnectionState(Maps.Plugins.Interfaces.MicroscopeConnectionState.Connecting);
			// Connect runs before IsConnectedChanged is subscribed, so a connection change raised
			// inside Connect itself is not forwarded.
			InitMicroscopeConnection();
			SetConnectionState(Maps.Plugins.Interfaces.MicroscopeConnectionState.Connected);
		}

		private void InitMicroscopeConnection()
		{
			microscope.Connect();
			microscope.IsConnectedChanged += Microscope_IsConnectedChanged;
			microscope.InstrumentModeChanged += Microscope_InstrumentModeChanged;
		}

		private void Microscope_InstrumentModeChanged(object sender, System.EventArgs e)
		{
			OnCurrentModeChanged();
		}

		private void Microscope_IsConnectedChanged(object sender, System.EventArgs e)
		{
			OnIsConnectedChanged();
		}

		private void Microscope_CurrentStagePositionChanged(object sender, Maps.Plugins.Interfaces.StagePositionChangedEventArgs pea)
		{
			OnCurrentStagePositionChanged(pea);
		}

		private void Microscope_HfwChanged(object sender, Maps.Plugins.Interfaces.HfwChangedEventArgs hcea)
		{
			OnHfwChanged(hcea);
		}

		/// <summary>
		/// The state is stored even when unchanged, but only a real change is logged and raised.
		/// Example: Connecting to Connected logs both states and raises ConnectionStateChanged,
		/// while Connected to Connected does neither.
		/// </summary>
		private void SetConnectionState(Maps.Plugins.Interfaces.MicroscopeConnectionState newConnectionState)
		{
			// Compared before assigning, because after the assignment old and new would always be
			// equal.
			bool isChanged = !(connectionState == newConnectionState);
			var previousConnectionState = connectionState;
			connectionState = newConnectionState;
			if (isChanged)
			{
				Maps.LoggingService.Log.Info(this, string.Format(Properties.Resources.TemMicroscopeManager_SetConnectionState_MicroscopeConnectionChanged, previousConnectionState, connectionState));
				OnConnectionStateChanged();
			}
		}

		public event System.EventHandler ConnectionStateChanged;

		public event System.EventHandler IsConnectedChanged;

		public event System.EventHandler<Maps.Plugins.Interfaces.HfwChangedEventArgs> HfwChanged;

		public event System.EventHandler IsStageMovingChanged;

		public event System.EventHandler<Maps.Plugins.Interfaces.StagePositionChangedEventArgs> CurrentStagePositionChanged;

		public event System.EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> CanRotateStageChanged;

		/// <summary>
		/// Reports modes in the fixed order Eftem, Stem, Tem, whatever the enum order is.
		/// Unsupported modes are left out, and a null microscope gives an empty list.
		/// </summary>
		public System.Collections.Generic.IList<string> GetAvailableModes()
		{
			var result = new System.Collections.Generic.List<string>();
			if (microscope is not null)
			{
				if (microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Eftem))
				{
					result.Add(Helper.InstrumentModeConverter.InstrumentModeToString(MicroscopeAbstraction.InstrumentMode.Eftem));
				}

				if (microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Stem))
				{
					result.Add(Helper.InstrumentModeConverter.InstrumentModeToString(MicroscopeAbstraction.InstrumentMode.Stem));
				}

				if (microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Tem))
				{
					result.Add(Helper.InstrumentModeConverter.InstrumentModeToString(MicroscopeAbstraction.InstrumentMode.Tem));
				}
			}

			return result;
		}

		/// <summary>
		/// Lists every enum value except Unknown, in declaration order, without asking the hardware
		/// which modes it supports.
		/// </summary>
		public System.Collections.Generic.IList<string> GetAllModes()
		{
			var result = new System.Collections.Generic.List<string>();
			foreach (Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode mode in System.Enum.GetValues(typeof(Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode)).Cast<Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.InstrumentMode>().Where(m => m != MicroscopeAbstraction.InstrumentMode.Unknown))
			{
				result.Add(Helper.InstrumentModeConverter.InstrumentModeToString(mode));
			}

			return result;
		}

		public string CurrentMode
		{
			// Converted on each read from the microscope's current mode; nothing is cached.
			get => Helper.InstrumentModeConverter.InstrumentModeToString(microscope.InstrumentMode);
		}

		public event System.EventHandler CurrentModeChanged;

		private void OnCurrentModeChanged()
		{
			CurrentModeChanged?.Invoke(this, System.EventArgs.Empty);
		}

		private void OnConnectionStateChanged()
		{
			ConnectionStateChanged?.Invoke(this, System.EventArgs.Empty);
		}

		/// <summary>
		/// Subscribers see IsConnectedChanged before ConnectionState is updated. The new state
		/// comes from reading microscope.IsConnected again at this point, not from the event.
		/// </summary>
		private void OnIsConnectedChanged()
		{
			IsConnectedChanged?.Invoke(this, System.EventArgs.Empty);
			SetConnectionState(IsConnected ? Maps.Plugins.Interfaces.MicroscopeConnectionState.Connected : Maps.Plugins.Interfaces.MicroscopeConnectionState.Disconnected);
		}

		private void OnHfwChanged(Maps.Plugins.Interfaces.HfwChangedEventArgs hcea)
		{
			HfwChanged?.Invoke(this, hcea);
		}

		private void OnIsStageMovingChanged()
		{
			IsStageMovingChanged?.Invoke(this, System.EventArgs.Empty);
		}

		private void OnCurrentStagePositionChanged(Maps.Plugins.Interfaces.StagePositionChangedEventArgs ev)
		{
			CurrentStagePositionChanged?.Invoke(this, ev);
		}

		private void Stage_IsMovingChanged(object sender, System.EventArgs ev)
		{
			OnIsStageMovingChanged();
		}

		private void Stage_StageGeometryChanged(object sender, System.EventArgs e)
		{
			OnStageGeometryChanged();
		}

		// IPluginDescriptor implementation

		public System.Guid PluginGuid { get; }

		public string MicroscopeModel => microscope.MicroscopeModel;

		public System.Version MicroscopeVersion => microscope.MicroscopeVersion;

		// END IPluginDescriptor implementation

		// IPluginInteroperability implementation

		public Maps.Plugins.Interfaces.MicroscopeConnectionState ConnectionState => connectionState;

		public bool IsConnected => microscope.IsConnected;

		public System.Collections.ObjectModel.ObservableCollection<Maps.Plugins.Interfaces.MicroscopeMessage> StatusList { get; }

		// END IPluginInteroperability implementation

		public bool IsStageRotationSupported => false;

		public bool CanRotateStage => false;

		// IStageGeometry implementation

		public bool IsStageMoving => microscope.Stage.IsMoving;
		public bool SubTileSupported => false;

		public bool SparseTileSetsSupported => true;
		/// <summary>
		/// Wraps the microscope's current FOV in a new FovRectangle on every read.
		/// </summary>
		public Maps.Plugins.Interfaces.IFovRectangle CurrentFov => new Base.Types.FovRectangle(microscope.FovModel.CurrentFov);

		/// <summary>
		/// The FOV width converted to the base Length type.
		/// </summary>
		public Rendario.Applications.Perseus.Base.Types.Length Hfw => Maps.Common.Extensions.PluginTypeConversions.ToBaseType(microscope.FovModel.CurrentFov.Width);

		public Rendario.Applications.Perseus.Base.Types.Position CurrentStagePosition => microscope.FovModel.CurrentPosition;

		// IStageGeometry implementation

		// IMicroscopeManager implementation

		public string GrabSnapshot()
		{
			// Snapshots are not supported for this microscope; every call throws.
			throw new System.NotImplementedException(Properties.Resources.TemMicroscopeManager_GrabSnapshot_SnapshotNotImplementedInTEM);
		}

		/// <summary>
		/// Only AcquisitionParametersTem instances are pushed to the optics; any other parameter
		/// type throws NotImplementedException.
		/// </summary>
		public void ApplyAcquisitionParameters(object key, Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters)
		{
			if (!(acquisitionParameters is AcquisitionParametersTem tem))
			{
				throw new System.NotImplementedException();
			}

			microscope.AcquisitionTem.SetOpticsAndNormalize(tem);
		}

		/// <summary>
		/// Captures the live microscope state into the parameters already cached for the layer,
		/// rather than applying the layer's parameters to the microscope. A null layer throws
		/// ArgumentNullException, and a layer in neither cache throws InvalidOperationException.
		/// </summary>
		public void ApplyMicroscopeSettings(Maps.Plugins.Interfaces.ITileLayer tileLayer)
		{
			if (tileLayer == null)
			{
				throw new System.ArgumentNullException(nameof(tileLayer));
			}

			ITemAcquisitionParameters parameters;
			if (IsTemTileLayer(tileLayer))
			{
				parameters = SetMicroscopeSettingsTem(tileLayer);
			}
			else if (IsStemTileLayer(tileLayer))
			{
				parameters = SetMicroscopeSettingsStem(tileLayer);
			}
			else
			{
				throw new System.InvalidOperationException(Properties.Resources.TemMicroscopeManager_ApplyMicroscopeSettings_CannotApplyMicroscopeSettingsToUnknownTileLayerType);
			}

			// Applied to both layer types after the type-specific copy.
			parameters.AlignmentCorrection = microscope.FovModel.CurrentAlignmentCorrection;
			// Without a Z value in the current position, StageZ keeps whatever it held before.
			if (microscope.FovModel.CurrentPosition.Z.HasValue)
			{
				parameters.StageZ = microscope.FovModel.CurrentPosition.Z.Value.Meters;
			}
		}

		/// <summary>
		/// Decides purely by cache lookup; the layer object itself is not inspected.
		/// </summary>
		private bool IsTemTileLayer(Maps.Plugins.Interfaces.ILayer tileLayer)
		{
			return tileLayerDataCacheTem.GetParameters(tileLayer) != null;
		}

		private bool IsStemTileLayer(Maps.Plugins.Interfaces.ILayer tileLayer)
		{
			return tileLayerDataCacheStem.GetParameters(tileLayer) != null;
		}

		/// <summary>
		/// Looks the layer up again and throws ArgumentNullException, naming the layer's display
		/// name, if that lookup yields null.
		/// </summary>
		private ITemAcquisitionParameters SetMicroscopeSettingsTem(Maps.Plugins.Interfaces.ILayer tileLayer)
		{
			var parameters = tileLayerDataCacheTem.GetParameters(tileLayer);
			if (parameters == null)
			{
				throw new System.ArgumentNullException(string.Format(Properties.Resources.TemMicroscopeManager_SetMicroscopeSettingsTem_TemParametersForLayerWereNull, tileLayer.DisplayName));
			}

			parameters.CameraName = microscope.AcquisitionTem.CurrentCamera;
			parameters.Focus = microscope.AcquisitionTem.CurrentFocus;
			parameters.ObjectiveExcitation = microscope.AcquisitionTem.CurrentObjectiveExcitation;
			// Each getter throws in the other condenser mode: read the one the mode defines.
			bool threeLenses = microscope.CondenserMode == MicroscopeAbstraction.CondenserMode.ThreeLenses;
			// The value that does not apply to the current condenser mode is set to null, so
			// nothing from an earlier capture is left behind.
			parameters.IlluminatedArea = threeLenses ? microscope.AcquisitionTem.CurrentIlluminatedArea : (double?)null;
			parameters.Intensity = threeLenses ? (double?)null : microscope.AcquisitionTem.CurrentIntensity;
			parameters.MagnificationMode = microscope.AcquisitionTem.CurrentMagnification.MagnificationMode;
			parameters.Magnification = microscope.AcquisitionTem.CurrentMagnification.MagnificationValue;
			parameters.ProbeMode = microscope.AcquisitionTem.CurrentProbeMode;
			parameters.SpotSize = microscope.AcquisitionTem.CurrentSpotSize;
			// Bit depth is taken from a fresh default template, not read from the microscope.
			parameters.BitDepth = new DefaultTemplateAcquisitionParametersTem().BitDepth;

			return parameters;
		}

		private ITemAcquisitionParameters SetMicroscopeSettingsStem(Maps.Plugins.Interfaces.ILayer tileLayer)
		{
			var parameters = tileLayerDataCacheStem.GetParameters(tileLayer);
			if (parameters == null)
			{
				throw new System.ArgumentNullException(string.Format(Properties.Resources.TemMicroscopeManager_SetMicroscopeSettingsStem_StemParametersForLayerWereNull, tileLayer.DisplayName));
			}

			parameters.BeamConvergenceAngle = microscope.AcquisitionStem.CurrentBeamConvergenceAngle;
			parameters.BeamConvergenceAngleRange = microscope.AcquisitionStem.CurrentBeamConvergenceAngleRange;
			parameters.CameraLength = microscope.AcquisitionStem.CurrentCameraLength;
			parameters.IntensityFocus = microscope.AcquisitionStem.CurrentIntensityFocus;
			parameters.IntensityLens = microscope.AcquisitionStem.CurrentIntensityLens;
			parameters.ObjectiveFocus = microscope.AcquisitionStem.CurrentObjectiveFocus;
			parameters.ObjectiveExcitation = microscope.AcquisitionStem.CurrentObjectiveExcitation;
			// Only the width of the full scan field is stored, in meters.
			parameters.ScanFieldOfView = microscope.AcquisitionStem.CurrentFullScanFieldOfView.Width.Meters;
			parameters.ScanRotation = microscope.AcquisitionStem.CurrentScanRotation;
			parameters.SpotSize = microscope.AcquisitionStem.CurrentSpotSize;
			// The magnification mode comes from the current FOV context rather than from a
			// dedicated getter.
			parameters.StemMagnificationMode = microscope.AcquisitionStem.GetCurrentFovContext().MagnificationMode;
			parameters.BitDepth = new DefaultTemplateAcquisitionParametersStem().BitDepth;

			return parameters;
		}

		/// <summary>
		/// Nothing is written here; it raises WriteToMicroscope for subscribers. Any layer that is
		/// not in the TEM cache, including unknown ones, is reported as Stem.
		/// </summary>
		public void ApplyTileSetDefinition(object key, Maps.Plugins.Interfaces.ITileLayer tileLayer)
		{
			OnWriteToMicroscope(IsTemTileLayer(tileLayer) ? Rendario.Applications.Common.Omp.Interface.InstrumentMode.Tem : Rendario.Applications.Common.Omp.Interface.InstrumentMode.Stem);
		}

		public bool CanApplyTileSetDefinition(Maps.Plugins.Interfaces.ITileLayer tileLayer)
		{
			throw new System.NotImplementedException();
		}

		/// <summary>
		/// Checked before locking, so an out-of-range position throws without ever taking the lock.
		/// </summary>
		public void MoveTo(object key, Rendario.Applications.Perseus.Base.Types.Position position)
		{
			ThrowIfPositionOutOfBounds(position);
			InternalMove(position, key);
		}

		/// <summary>
		/// The bounds check runs synchronously, so ArgumentOutOfRangeException reaches the caller.
		/// Only the locked move itself is handed to the background task.
		/// </summary>
		public void MoveToAsync(object key, Rendario.Applications.Perseus.Base.Types.Position position)
		{
			ThrowIfPositionOutOfBounds(position);
			backgroundTask.RunBackgroundTask(() =>
			{
				InternalMove(position, key);
			}, null);
		}

		/// <summary>
		/// The using block releases the lock even when FovModel.MoveTo throws.
		/// </summary>
		private void InternalMove(Rendario.Applications.Perseus.Base.Types.Position position, object key)
		{
			using (systemLockService.Lock(key))
			{
				microscope.FovModel.MoveTo(position);
			}
		}

		private void ThrowIfPositionOutOfBounds(Rendario.Applications.Perseus.Base.Types.Position position)
		{
			if (IsOutOfBounds(position))
			{
				// The parameter name is empty; only the resource message describes the problem.
				throw new System.ArgumentOutOfRangeException(string.Empty, Properties.Resources.TemMicroscopeManager_ThrowIfPositionOutOfBounds_RequestedPositionOutsideStageLimits);
			}
		}

		/// <summary>
		/// Only X and Y are tested; Z is never checked. The bounds are inclusive: with Min.X at -1
		/// mm and Max.X at 1 mm, X equal to 1 mm passes and 1.001 mm is out of bounds.
		/// </summary>
		private bool IsOutOfBounds(Rendario.Applications.Perseus.Base.Types.Position position)
		{
			return position.X < StageLimits.Value.Min.X ||
																position.X > StageLimits.Value.Max.X ||
																position.Y < StageLimits.Value.Min.Y ||
																position.Y > StageLimits.Value.Max.Y;
		}

		/// <summary>
		/// Checks bounds before locking, then holds the caller's lock across both the move and the
		/// acquisition. InternalMove takes the lock again with the same key while it is already
		/// held here.
		/// </summary>
		public string GrabImage(object key, Rendario.Applications.Perseus.Base.Types.Position position, Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters)
		{
			ThrowIfPositionOutOfBounds(position);
			using (systemLockService.Lock(key))
			{
				InternalMove(position, key);
				return GrabImageInternal(acquisitionParameters);
			}
		}

		/// <summary>
		/// Acquires at the current stage position without moving.
		/// </summary>
		public string GrabImage(object key, Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters)
		{
			using (systemLockService.Lock(key))
			{
				return GrabImageInternal(acquisitionParameters);
			}
		}

		/// <summary>
		/// When the flag is set, the stage's FOV correction angle is read before acquiring and then
		/// applied to the image. Both public GrabImage overloads call this without the flag, so
		/// they take the uncorrected path.
		/// </summary>
		private string GrabImageInternal(Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters, bool useDigitalCorrectionForStageInducedRotation = false)
		{
			if (useDigitalCorrectionForStageInducedRotation)
			{
				var digitalRotation = microscope.Stage.GetFovCorrection();
				return AcquireToDiskWithDigitalRotationCorrection(acquisitionParameters, digitalRotation);
			}

			return AcquireToDiskWithoutCorrection(acquisitionParameters);
		}

		private string AcquireToDiskWithoutCorrection(Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters)
		{
			// Types are tested in the order TEM, then EFTEM. Anything else is treated as STEM, and
			// ToAcquisitionParams throws ArgumentException if it is not STEM parameters either.
			// The acquisition result is disposed when the method returns, after saving.
			using var result =
				acquisitionParameters is AcquisitionParametersTem ? AcquireToDiskForTem(ToAcquisitionParams<AcquisitionParametersTem>(acquisitionParameters)) :
				acquisitionParameters is AcquisitionParametersEftem ? AcquireToDiskForEftem(ToAcquisitionParams<AcquisitionParametersEftem>(acquisitionParameters)) :
				AcquireToDiskForStem(ToAcquisitionParams<AcquisitionParametersStem>(acquisitionParameters));
			// If the metadata is not IMetadataQuantified, the as-cast passes null to the save
			// helper.
			return MicroscopeAbstraction.ImageHelper.SaveImageToTemporaryLocation(result.RawImage, result.Metadata as Rendario.Common.Metadata.Interfaces.Quantified.IMetadataQuantified);
		}

		private string AcquireToDiskWithDigitalRotationCorrection(Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters, Rendario.Applications.Perseus.Base.Types.Angle digitalRotation)
		{
			using var result =
				acquisitionParameters is AcquisitionParametersTem ? AcquireToDiskForTem(ToAcquisitionParams<AcquisitionParametersTem>(acquisitionParameters)) :
				acquisitionParameters is AcquisitionParametersEftem ? AcquireToDiskForEftem(ToAcquisitionParams<AcquisitionParametersEftem>(acquisitionParameters)) :
				AcquireToDiskForStem(ToAcquisitionParams<AcquisitionParametersStem>(acquisitionParameters));
			// The rotated image is a separate disposable and is released after saving, together
			// with the raw result.
			using var image = DigitalCorrectionModel.ApplyImageCorrection(result.RawImage, digitalRotation, imageProcessingService);
			return MicroscopeAbstraction.ImageHelper.SaveImageToTemporaryLocation(image, result.Metadata as Rendario.Common.Metadata.Interfaces.Quantified.IMetadataQuantified);
		}

		/// <summary>
		/// Throws if the microscope does not support EFTEM. The acquisition runs with
		/// CancellationToken.None, so it cannot be cancelled from here.
		/// </summary>
		private Rendario.Applications.Common.Omp.Interface.RawImageResult AcquireToDiskForEftem(IAcquisitionParametersTemEftem acquisitionParametersEftem)
		{
			if (microscope is not null)
			{
				if (!microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Eftem))
				{
					throw new System.InvalidOperationException(Properties.Resources.TemMicroscopeManager_AcquireToDiskForEftem_EftemModeNotAvailable);
				}

				return microscope.AcquisitionEftem.Acquire(acquisitionParametersEftem, System.Threading.CancellationToken.None);
			}

			// Reached only when the microscope is null.
			return null;
		}

		private Rendario.Applications.Common.Omp.Interface.RawImageResult AcquireToDiskForStem(IAcquisitionParametersStem acquisitionParametersStem)
		{
			if (microscope is not null)
			{
				if (!microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Stem))
				{
					throw new System.InvalidOperationException(Properties.Resources.TemMicroscopeManager_AcquireToDiskForStem_StemModeNotAvailable);
				}

				return microscope.AcquisitionStem.Acquire(acquisitionParametersStem);
			}

			return null;
		}

		private Rendario.Applications.Common.Omp.Interface.RawImageResult AcquireToDiskForTem(IAcquisitionParametersTemEftem acquisitionParametersTem)
		{
			if (microscope is not null)
			{
				if (!microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Tem))
				{
					throw new System.InvalidOperationException(Properties.Resources.TemMicroscopeManager_AcquireToDiskForTem_TemModeNotAvailable);
				}

				return microscope.AcquisitionTem.Acquire(acquisitionParametersTem, System.Threading.CancellationToken.None);
			}

			return null;
		}

		private void OnWriteToMicroscope(Rendario.Applications.Common.Omp.Interface.InstrumentMode mode)
		{
			// The payload is the Omp instrument mode, not the abstraction's InstrumentMode used
			// elsewhere in this class.
			WriteToMicroscope?.Invoke(this, new EventArgs<Rendario.Applications.Common.Omp.Interface.InstrumentMode>(mode));
		}

		// END IMicroscopeManager

		public System.Collections.Generic.List<Rendario.Applications.Perseus.Base.Types.ScanResolution> GetAvailableResolutions()
		{
			System.Collections.Generic.List<Rendario.Applications.Perseus.Base.Types.ScanResolution> resolutions = new System.Collections.Generic.List<Rendario.Applications.Perseus.Base.Types.ScanResolution>();

			switch (microscope.InstrumentMode)
			{
				case MicroscopeAbstraction.InstrumentMode.Tem:
					resolutions = microscope.AcquisitionTem.GetSupportedResolutions(microscope.AcquisitionTem.CurrentCamera).ToList();
					break;

				case MicroscopeAbstraction.InstrumentMode.Stem:
					resolutions = microscope.AcquisitionStem.GetSupportedResolutions().ToList();
					break;

				case MicroscopeAbstraction.InstrumentMode.Eftem:
					resolutions = microscope.AcquisitionEftem.GetSupportedResolutions(microscope.AcquisitionEftem.CurrentCamera).ToList();
					break;
			}

			return resolutions;
		}

		/// <summary>
		/// Same order and checks as GetAvailableModes, but it returns enum values and does not
		/// guard against a null microscope.
		/// </summary>
		public System.Collections.Generic.List<MicroscopeAbstraction.InstrumentMode> GetSupportedModes()
		{
			System.Collections.Generic.List<MicroscopeAbstraction.InstrumentMode> modes = new System.Collections.Generic.List<MicroscopeAbstraction.InstrumentMode>();

			if (microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Eftem))
			{
				modes.Add(MicroscopeAbstraction.InstrumentMode.Eftem);
			}

			if (microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Stem))
			{
				modes.Add(MicroscopeAbstraction.InstrumentMode.Stem);
			}

			if (microscope.IsModeSupported(MicroscopeAbstraction.InstrumentMode.Tem))
			{
				modes.Add(MicroscopeAbstraction.InstrumentMode.Tem);
			}

			return modes;
		}

		// IStageGeometry implementation

		public event System.EventHandler StageGeometryChanged;

		public event System.EventHandler SparseTileSetsSupportChanged;

		private void OnSparseTileSetsSupportChanged()
		{
			SparseTileSetsSupportChanged?.Invoke(this, System.EventArgs.Empty);
		}

		private void OnStageGeometryChanged()
		{
			StageGeometryChanged?.Invoke(this, System.EventArgs.Empty);
		}

		/// <summary>
		/// Read from the stage on every access. IsOutOfBounds reads it up to four times for a
		/// single check.
		/// </summary>
		public Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Position>? StageLimits => microscope.Stage.StageLimits;

		// IStageGeometry implementation

		private static T ToAcquisitionParams<T>(Maps.Plugins.Interfaces.IAcquisitionParameters acquisitionParameters) where T : class, Maps.Plugins.Interfaces.IAcquisitionParameters
		{
			// The pattern match fails for null as well as for a wrong type, and both cases throw
			// ArgumentException naming the expected type's full name.
			if (acquisitionParameters is not T tem)
			{
				throw new System.ArgumentException(string.Format(Properties.Resources.TemMicroscopeManager_ToAcquisitionParams_ProvidedAcquisitionParametersAreNotOfType, typeof(T).FullName));
			}

			return tem;
		}

		public event System.EventHandler<EventArgs<Rendario.Applications.Common.Omp.Interface.InstrumentMode>> WriteToMicroscope;

		/// <summary>
		/// A missing key yields null, and a lookup exception is logged. In both cases TryParse
		/// fails and the default is used. Parsing uses the current culture, and the sign is
		/// dropped. Example: "-2E-06" gives 2E-06 m, and a missing key gives 5E-06 m.
		/// </summary>
		public Rendario.Applications.Perseus.Base.Types.Length BacklashX()
		{
			string backlashXString = string.Empty;
			try
			{
				backlashXString = System.Configuration.ConfigurationManager.AppSettings["BacklashX"];
			}
			catch (System.Exception e)
			{
				Maps.LoggingService.Log.Error(this, Properties.Resources.TemMicroscopeManager_BacklashX_ExceptionWhileGettingBacklashXFromConfiguration, e);
			}

			if (!double.TryParse(backlashXString, out var backlashX))
			{
				return Rendario.Applications.Perseus.Base.Types.Length.FromMeters(System.Math.Abs(DefaultBackLashXyAxes));
			}

			return Rendario.Applications.Perseus.Base.Types.Length.FromMeters(System.Math.Abs(backlashX));
		}

		/// <summary>
		/// Same rules as BacklashX, using the BacklashY setting.
		/// </summary>
		public Rendario.Applications.Perseus.Base.Types.Length BacklashY()
		{
			string backlashYString = string.Empty;
			try
			{
				backlashYString = System.Configuration.ConfigurationManager.AppSettings["BacklashY"];
			}
			catch (System.Exception e)
			{
				Maps.LoggingService.Log.Error(this, Properties.Resources.TemMicroscopeManager_BacklashY_ExceptionWhileGettingBacklashYFromConfiguration, e);
			}

			if (!double.TryParse(backlashYString, out var backlashY))
			{
				return Rendario.Applications.Perseus.Base.Types.Length.FromMeters(System.Math.Abs(DefaultBackLashXyAxes));
			}

			return Rendario.Applications.Perseus.Base.Types.Length.FromMeters(System.Math.Abs(backlashY));
		}

		/// <summary>
		/// Returns the same instance the manager uses. Calls made on it bypass the system lock and
		/// the bounds checks applied here.
		/// </summary>
		public MicroscopeAbstraction.IMicroscope GetInnerMicroscopeImplementation()
		{
			return microscope;
		}

		public bool IsModeSupported(MicroscopeAbstraction.InstrumentMode instrumentMode)
		{
			return microscope.IsModeSupported(instrumentMode);
		}

		public AlignmentCorrection GetAlignmentCorrection(FovContext fovContext)
		{
			return microscope.GetAlignmentCorrections(fovContext);
		}

		public FovContext GetCurrentFovContext()
		{
			return microscope.GetCurrentFovContext();
		}

		public System.Windows.Point GetImageShift(FovContext fovContext)
		{
			return microscope.GetImageShift(fovContext);
		}

		public System.Windows.Point GetBeamShift(FovContext fovContext)
		{
			return microscope.GetBeamShift(fovContext);
		}

		/// <summary>
		/// Written only through SetConnectionState, which logs and raises events on change.
		/// </summary>
		private Maps.Plugins.Interfaces.MicroscopeConnectionState connectionState;
		/// <summary>
		/// Stored as negative, but both backlash methods apply Math.Abs, so the effective default
		/// is 5E-06 m.
		/// </summary>
		private const double DefaultBackLashXyAxes = -5E-06;
	}
}
