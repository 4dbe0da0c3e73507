namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// The energy filter slit. SlitWidthRange gives the lower and upper bounds for SlitWidth.
    /// </summary>
    public interface IEnergyFilter
    {
        public bool IsSlitAvailable { get; }
        public bool IsSlitInserted { get; }
        (double min, double max) SlitWidthRange { get; }
        double SlitWidth { get; set; }


        /// <summary>
        /// Retracts EnergyFilterSlit.
        /// </summary>
        /// <returns>A value indicating whether retracting succeeded.</returns>
        public bool RetractSlit();

        /// <summary>
        /// Inserts EnergyFilterSlit.
        /// </summary>
        /// <returns>A value indicating whether iserting succeeded.</returns>
        public bool InsertSlit();
    }
}
