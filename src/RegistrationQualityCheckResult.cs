/*
 * Serializable pair of one check's score and its user hint; the checker leaves the hint null when
 * the score is High.
 */
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract]
    public class RegistrationQualityCheckResult
    {
        [DataMember]
        public RegistrationQualityScore QualityScore
        {
            get; set;
        }

        [DataMember] public string Hint
        {
            get; set;
        }

        public RegistrationQualityCheckResult(RegistrationQualityScore qualityScore, string hint)
        {
            QualityScore = qualityScore;
            Hint = hint;
        }
    }
}
