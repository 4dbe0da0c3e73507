namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Readings from the projection and objective lenses.
    /// </summary>
    public interface IProjection
    {
        /// <summary>
        /// Reads the currently set intensity / power for Focus
        /// </summary>
        /// <returns>readonly  current intensity value for Focus</returns>
        double Focus { get; }

        /// <summary>
        /// Reads the currently set intensity / power for ObjectiveExcitation
        /// </summary>
        /// <returns>readonly  current intensity value for ObjectiveExcitation</returns>
        double ObjectiveExcitation { get; }

        /// <summary>
        /// Reads the currently set intensity / power for ObjectiveFocus
        /// </summary>
        /// <returns>readonly  current intensity value for ObjectiveFocus</returns>
        double ObjectiveFocus { get; }
    }
}
