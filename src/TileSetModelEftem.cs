using System;
using System.Linq;

using Maps.Plugins.Interfaces;

using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Tile set model for EFTEM mode. It adds energy filter slit state on top of the shared
    /// TEM/EFTEM model.
    /// </summary>
    public class TileSetModelEftem : TileSetModelTemEftemBase, ITileSetModelEftem
    {
        private readonly AcquisitionParametersEftem acqParamsEftem;

        private readonly Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction.AcquisitionEftem acquisitionEftem;

        /// <summary>
        /// Occurs when energy filtering parameters change.
        /// </summary>
        public event EventHandler EnergyFilterParametersChanged;

        /// <summary>
        /// Gets or sets a value indicating whether to use energy filter slit.
        /// </summary>
        /// <value>
        /// true if energy filter slit should be used for acquisition; otherwise, false.
        /// </value>
        public bool UseEnergyFilterSlit
        {
            // An unset value reads as false.
            get => acqParamsEftem.UseEnergyFilterSlit ?? default;
            set
            {
                var curParamValue = acqParamsEftem.UseEnergyFilterSlit;
                // Compares the nullable value, so writing false while the value is unset still
                // stores it and raises the event.
                if (curParamValue != value)
                {
                    acqParamsEftem.UseEnergyFilterSlit = value;
                    OnEnergyFilterParametersChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the energy filter slit width.
        /// </summary>
        /// <value>
        /// The energy filter slit width, given in SI base units of energy, i.e. Joules.
        /// </value>
        public double EnergyFilterSlitWidth
        {
            // An unset width reads as 0.
            get => acqParamsEftem.EnergyFilterSlitWidth ?? default;
            set
            {
                var curParamValue = acqParamsEftem.EnergyFilterSlitWidth;
                // Exact comparison of doubles: any change at all, however small, stores the value
                // and raises the event.
                if (curParamValue != value)
                {
                    acqParamsEftem.EnergyFilterSlitWidth = value;
                    OnEnergyFilterParametersChanged();
                }
            }
        }

        /// <summary>
        /// Gets the energy filter width range.
        /// </summary>
        /// <value>
        /// The lower and upper limits of slit width, given in SI base units of energy, i.e. Joules.
        /// </value>
        public (double min, double max) EnergyFilterSlitWidthRange => acquisitionEftem.EnergyFilter.SlitWidthRange;

        #region Constructors

        public TileSetModelEftem(
            IAcquisitionParametersTemEftem acquisitionParameters,
            IDigitalCorrectionModel corrector,
            IAcquisitionTemEftem acquisition,
            ICameraModel[] availableCameras, ICameraModel unavailableCamera,
            IStage stage,
            IFovModel fovModel, IInstrumentConfigurationModel instrumentModel,
            ITileLayer tileLayer)
            : base(
                  acquisitionParameters,
                  corrector,
                  acquisition,
                  availableCameras, unavailableCamera,
                  stage,
                  fovModel, instrumentModel, tileLayer)
        {
            instrumentMode = MicroscopeAbstraction.InstrumentMode.Eftem;

            // The 'as' casts leave these fields null when other implementations are passed in. The
            // Read and Write methods then skip the slit step.
            acquisitionEftem = acquisition as AcquisitionEftem;
            acqParamsEftem = acquisitionParameters as AcquisitionParametersEftem;
        }

        #endregion

        #region Methods

        protected override void WriteOpticsAcqParamsToMicroscopeState()
        {
            // Set expected optics
            var modifiedParameters = new AcquisitionParametersEftem();
            // The parameters are filled in this order on a fresh object, so only the values set
            // here are passed to the optics call.
            FillBasicParameterValuesForMicroscope(modifiedParameters);
            FillOpticsParameterValuesForMicroscope(modifiedParameters);
            FillFocusingParameterValuesForMicroscope(modifiedParameters);

            acquisition.SetOpticsAndNormalize(modifiedParameters, false);

            // If the objective excitation is not defined, define it
            if (!ObjectiveExcitation.HasValue && FocusMethod != FocusMethod.None && FocusMethod != FocusMethod.AutoFocus)
            {
                ObjectiveExcitation = acquisition.CurrentObjectiveExcitation;
            }
        }

        public override void WriteToMicroscopeState()
        {
            base.WriteToMicroscopeState();
            if (acquisitionEftem is null)
            {
                return;
            }

            // Write energy filter slit parameters to microscope
            WriteEnergyFilterSlitParameters();
        }

        public override void ReadFromMicroscopeState()
        {
            base.ReadFromMicroscopeState();
            if (acquisitionEftem is null)
            {
                return;
            }

            // Read energy filter slit parameters from microscope
            ReadEnergyFilterSlitParameters();
        }

        private void WriteEnergyFilterSlitParameters()
        {
            // Without a slit on the filter, the stored slit settings are left as they are.
            if (!acquisitionEftem.EnergyFilter.IsSlitAvailable)
            {
                return;
            }

            if (UseEnergyFilterSlit)
            {
                // The width is written before the slit goes in.
                acquisitionEftem.EnergyFilter.SlitWidth = EnergyFilterSlitWidth;
                acquisitionEftem.EnergyFilter.InsertSlit();
            }
            else
            {
                acquisitionEftem.EnergyFilter.RetractSlit();
            }
        }

        private void ReadEnergyFilterSlitParameters()
        {
            if (!acquisitionEftem.EnergyFilter.IsSlitAvailable)
            {
                return;
            }

            // Goes through the property setters, so EnergyFilterParametersChanged fires for each
            // value that differs.
            UseEnergyFilterSlit = acquisitionEftem.EnergyFilter.IsSlitInserted;
            EnergyFilterSlitWidth = acquisitionEftem.EnergyFilter.SlitWidth;
        }

        private void OnEnergyFilterParametersChanged()
        {
            EnergyFilterParametersChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
