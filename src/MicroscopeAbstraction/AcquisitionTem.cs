/*
 * Specializes the shared TEM/EFTEM acquisition for plain TEM mode: the constructor passes every
 * dependency to the base class and fixes the instrument mode to Tem. The two overrides map the
 * same camera settings in two ways. For Ceta16M and FalconEc, one copies two settings into the OMP
 * parameter object, and the other reports them as named values in a dictionary.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
	internal sealed class AcquisitionTem : AcquisitionTemEftem
	{
		internal AcquisitionTem(ICalibrations calibrations,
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
			// Tem is set in the body, after the base constructor has run, because the base
			// constructor takes no mode argument.
			this.instrumentMode = InstrumentMode.Tem;
		}

		protected override void FillCameraParameters(object ompAcqParams, CameraType cameraType,
			IAcquisitionParametersTemEftem mapsAcqParams)
		{
			// Any camera type other than Ceta16M or FalconEc leaves the OMP parameter object
			// unchanged.
			switch (cameraType)
			{
				case CameraType.Ceta16M:
					// The OMP object must implement the interface that matches the camera type, or
					// this direct cast throws InvalidCastException.
					FillCetaCameraParameters((ICetaAcqParams)ompAcqParams, mapsAcqParams as AcquisitionParametersTem);
					break;
				case CameraType.FalconEc:
					FillCountingCameraParameters((ICountingParams)ompAcqParams, mapsAcqParams as AcquisitionParametersTem);
					break;
			}
		}

		private static void FillCetaCameraParameters(ICetaAcqParams cetaAcqParams, AcquisitionParametersTem mapsAcqParams)
		{
			cetaAcqParams.NoiseReduction = mapsAcqParams.CameraNoiseReduction;
			cetaAcqParams.FramesSummed = mapsAcqParams.CameraFramesSummed;
		}

		private static void FillCountingCameraParameters(ICountingParams countingAcqParams,
			AcquisitionParametersTem mapsAcqParams)
		{
			countingAcqParams.ElectronCounting = mapsAcqParams.CameraElectronCounting;
			countingAcqParams.AlignIntegratedImage = mapsAcqParams.CameraAlignIntegratedImage;
		}

		protected override Dictionary<string, object> GetCameraSpecificParametersSet(CameraType cameraType,
			IAcquisitionParametersTemEftem acquisitionParameters)
		{
			var result = new Dictionary<string, object>();

			// The as cast gives null for other parameter types, and only the two camera branches
			// below read from it.
			var mapsAcqParams = acquisitionParameters as AcquisitionParametersTem;
			// Any other camera type returns an empty dictionary.
			switch (cameraType)
			{
				case CameraType.Ceta16M:
					// Keys differ from the OMP property names; for example, NoiseReduction is
					// reported as CetaNoiseReductionEnabled.
					result.Add("CetaNoiseReductionEnabled", mapsAcqParams.CameraNoiseReduction);
					result.Add("CetaFramesSummed", mapsAcqParams.CameraFramesSummed);
					break;
				case CameraType.FalconEc:
					result.Add("ElectronCountingEnabled", mapsAcqParams.CameraElectronCounting);
					result.Add("AlignIntegratedImageEnabled", mapsAcqParams.CameraAlignIntegratedImage);
					break;
			}

			return result;
		}
	}
}
