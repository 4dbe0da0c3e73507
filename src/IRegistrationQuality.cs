namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    /// Result of a registration check. Hint explains a score other than Valid and is usually empty
    /// when the score is Valid.
    /// </summary>
    public interface IRegistrationQuality
    {
        /// <summary>
        /// The quality score of the registration indicating how certain 
        /// we are about the scale and rotation parameters.
        /// </summary>
        RegistrationQualityScore QualityScore { get; }
        
        /// <summary>
        /// Provides info about the quality of the registration. 
        /// Most likely empty when QualityScore == RegistrationQualityScore.Valid.
        /// </summary>
        string Hint { get; }
    }
}
