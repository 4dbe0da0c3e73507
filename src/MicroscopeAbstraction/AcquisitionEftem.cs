/*
 * Configures the EFTEM case of the shared TEM/EFTEM acquisition. The constructor hands every
 * dependency to the base unchanged and then marks the instrument mode as EFTEM. The two overrides
 * supply the only camera-specific setting, electron counting, and only when the camera is a
 * BioQuantum. Every other camera type gets nothing extra.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	/// <summary>
	/// EFTEM acquisition: the energy filter's camera, of which only the BioQuantum has settings of
	/// its own (electron counting).
	/// </summary>
	internal sealed class AcquisitionEftem : AcquisitionTemEftem
	{
		internal AcquisitionEftem(ICalibrations calibrations,
			ITacFactory tacFactory,
			Func<ICameraDetector, bool> cameraFilter,
			LoggingIllumination illumination,
			LoggingProjection projection,
			LoggingAcquisition acquisition,
			LoggingScreen screen,
			LoggingOptics optics,
			LoggingOmpConfiguration ompConfiguration,
			LoggingColumn column,
			IHealthMonitoringAcquisitionReporter acquisitionReporter) :
			base(calibrations, tacFactory, cameraFilter, illumination, projection, acquisition, screen, optics,
				ompConfiguration, column, acquisitionReporter)
		{
			// Sets the base's instrumentMode field after the base constructor has run.
			this.instrumentMode = InstrumentMode.Eftem;
		}

		protected override void FillCameraParameters(object ompAcqParams, CameraType cameraType,
			IAcquisitionParametersTemEftem mapsAcqParams)
		{
			// The cast assumes that a BioQuantum's OMP parameter object implements
			// ICountingParams; otherwise it throws InvalidCastException.
			if (cameraType == CameraType.BioQuantum)
			{
				((ICountingParams)ompAcqParams).ElectronCounting = mapsAcqParams.CameraElectronCounting;
			}
		}

		protected override Dictionary<string, object> GetCameraSpecificParametersSet(CameraType cameraType,
			IAcquisitionParametersTemEftem acquisitionParameters)
		{
			// A new dictionary on each call. For any camera but a BioQuantum it is returned empty,
			// not null.
			var result = new Dictionary<string, object>();
			if (cameraType == CameraType.BioQuantum)
			{
				// The same CameraElectronCounting value that FillCameraParameters writes into the
				// OMP parameters, here under the key ElectronCountingEnabled.
				result.Add("ElectronCountingEnabled", acquisitionParameters.CameraElectronCounting);
			}

			return result;
		}
	}
}
