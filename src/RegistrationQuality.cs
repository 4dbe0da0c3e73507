/*
 * Summarizes serialized registration check results: the score is the minimum over all results, and
 * the hint is the first Low result's, else the first Medium one's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    [DataContract]
    public class RegistrationQuality : IRegistrationQuality
    {
        [DataMember]
        private readonly IList<RegistrationQualityCheckResult> results;
        public RegistrationQualityScore QualityScore
        {
            get { return results.Min(x => x.QualityScore); }
        }

        public string Hint
        {
            get
            {
                var hint = results.FirstOrDefault(x => x.QualityScore == RegistrationQualityScore.Low)?.Hint;
                // Falls back to Medium also when the first Low result carries no hint; stays null
                // if neither supplies one.
                hint ??= results.FirstOrDefault(x => x.QualityScore == RegistrationQualityScore.Medium)?.Hint;
                return hint;
            }
        }

        public RegistrationQuality(IList<RegistrationQualityCheckResult> results)
        {
            this.results = results;
        }
    }
}
