/*
 * Applies acquisition optics in two phases: first the optics that need normalization, then the
 * optics set after normalization. A NormalizationStrategy decides how lens normalization is
 * handled around these phases. SetOpticsAndNormalize dispatches to one of three private paths, and
 * each path reports an advised settling time that is slept only when the caller asks to wait. The
 * Always and Off paths take a normalizer from the factory and restore its settings in a finally
 * block before the second phase. The User path runs both phases directly and uses no normalizer.
 */
using System;
using System.Threading;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{

    /// <summary>
    /// Handles setting optics when the microscope will normalize the lenses afterwards and the situation is similar
    /// to the MagSuperAllowApproxNormalizations function of AssistantApp that does only one normalization
    /// for multiple optics settings.
    /// </summary>
    /// <typeparam name="T">The type of the <see cref="ITemAcquisitionParameters"/>.</typeparam>
    internal class NormalizedOpticsSetter<T>
        where T : ITemAcquisitionParameters
    {
        /// <summary>
        /// Source of the normalizer objects used by the Always and Off paths.
        /// </summary>
        private ITacFactory TacFactory { get; }

        private ISetOpticsInternal<T> OpticsToSet { get; }

        /// <summary>
        /// Added on top of the normalizer or fixed settling time in the Always and Off paths, to
        /// cover optics set after normalization.
        /// </summary>
        private static readonly TimeSpan SettlingTimeNormalizationInsensitiveOptics = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Used alone by the User strategy, which performs no normalization itself.
        /// </summary>
        private static readonly TimeSpan SettlingTimeUserNormalization = TimeSpan.FromSeconds(5);

        private static readonly TimeSpan SettlingTimeNoNormalization = TimeSpan.FromSeconds(1);

        public NormalizedOpticsSetter(ITacFactory tacFactory, ISetOpticsInternal<T> opticsToSet)
        {
            TacFactory = tacFactory;
            OpticsToSet = opticsToSet;
        }

        /// <summary>
        /// Sets the optics and performs the necessary normalizations.
        /// </summary>
        /// <param name="acquisitionParameters"> The <typeparamref name="T"/>. </param>
        /// <param name="normalizationStrategy"> The <see cref="NormalizationStrategy"/>. </param>
        /// <param name="waitUntilSettled"> Set to <c>true</c> to wait for the microscope to settle sufficiently before returning. </param>
        public void SetOpticsAndNormalize(T acquisitionParameters, NormalizationStrategy normalizationStrategy, bool waitUntilSettled)
        {
            // Each handled case assigns this through its out parameter; an unknown enum value
            // throws before any optics are set.
            TimeSpan advisedSettlingTime;
            switch (normalizationStrategy)
            {
                case NormalizationStrategy.Always:
                    SetOpticsAndForceNormalizations(acquisitionParameters, out advisedSettlingTime);
                    break;
                case NormalizationStrategy.User:
                    SetOpticsWithUserNormalizations(acquisitionParameters, out advisedSettlingTime);
                    break;
                case NormalizationStrategy.Off:
                    SetOpticsNoNormalizations(acquisitionParameters, out advisedSettlingTime);
                    break;
                default:
                    throw new NotSupportedException(string.Format(Resources.NormalizedOpticsSetter_SetOpticsAndNormalize_UnsupportedOrUnknownNormalizationStrategy, normalizationStrategy));
            }

            if (waitUntilSettled)
            {
                // Blocks the calling thread. For example, Off waits 1 s + 1 s = 2 s and User waits
                // 5 s.
                Thread.Sleep(advisedSettlingTime);
            }
        }

        private void SetOpticsAndForceNormalizations(T acquisitionParams, out TimeSpan advisedSettlingTime)
        {
            double normalizerSettlingTime;

            var normalizer = TacFactory.CreateNormalizer();
            try
            {
                OpticsToSet.SetOpticsThatRequireNormalization(acquisitionParams);
                // Normalizes all lenses after the first-phase optics are written; the returned
                // value is treated as seconds below.
                normalizerSettlingTime = normalizer.Normalize(Lenses.All);
            }
            finally
            {
                // Runs even if setting optics or normalizing throws, so the normalizer settings
                // are restored before the exception propagates; in that case the second phase is
                // skipped.
                normalizer.RestoreSettings();
            }

            OpticsToSet.SetOpticsThatShouldBeSetAfterNormalization(acquisitionParams);
            // Example: a normalizer reporting 2.5 gives 2.5 s + 1 s = 3.5 s.
            advisedSettlingTime = TimeSpan.FromSeconds(normalizerSettlingTime) + SettlingTimeNormalizationInsensitiveOptics;
        }

        private void SetOpticsNoNormalizations(T acquisitionParams, out TimeSpan advisedSettlingTime)
        {
            // Normalize is never called on this normalizer; only RestoreSettings runs, once the
            // first phase has been set.
            var normalizer = TacFactory.CreateNormalizer();
            try
            {
                OpticsToSet.SetOpticsThatRequireNormalization(acquisitionParams);
            }
            finally
            {
                normalizer.RestoreSettings();
            }

            OpticsToSet.SetOpticsThatShouldBeSetAfterNormalization(acquisitionParams);
            advisedSettlingTime = SettlingTimeNoNormalization + SettlingTimeNormalizationInsensitiveOptics;
        }

        private void SetOpticsWithUserNormalizations(T acquisitionParams, out TimeSpan advisedSettlingTime)
        {          
            // No normalizer is created here, so nothing is restored and both phases run back to
            // back.
            OpticsToSet.SetOpticsThatRequireNormalization(acquisitionParams);
            OpticsToSet.SetOpticsThatShouldBeSetAfterNormalization(acquisitionParams);
            advisedSettlingTime = SettlingTimeUserNormalization;
        }
    }
}
