namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Interface which provides method to perform a validation.
    /// </summary>
    public interface IValidator
    {
        /// <summary>
        /// Gets the validation result
        /// </summary>
        ValidationResult Result();

        /// <summary>
        /// Throws in case the validation is faulty
        /// </summary>
        void ThrowIfFailed();

        /// <summary>
        /// Resets the validator
        /// </summary>
        void Reset();
    }
}
