/*
 * Picks the auto-function strategy for an instrument mode and passes it the five collaborators
 * received at construction, so every strategy it creates shares the same microscope, default
 * templates model, tac factory, settings and health reporter.
 */
using Rendario.Applications.Perseus.Plugin.TEM.HealthMonitoring;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public class AutoFunctionStrategyFactory
    {
        private readonly IMicroscope microscope;
        private readonly IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel;
        private readonly ITacFactory tacFactory;
        private readonly ITemAppSettings temAppSettings;
        private readonly IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter;

        public AutoFunctionStrategyFactory(IMicroscope microscope,
                                           IAutoFunctionsDefaultTemplatesModel autoFunctionsDefaultTemplatesModel,
                                           ITacFactory tacFactory,
                                           ITemAppSettings temAppSettings,
                                           IHealthMonitoringAutoFunctionsReporter autoFunctionsReporter)
        {
            this.microscope = microscope;
            this.autoFunctionsDefaultTemplatesModel = autoFunctionsDefaultTemplatesModel;
            this.tacFactory = tacFactory;
            this.temAppSettings = temAppSettings;
            this.autoFunctionsReporter = autoFunctionsReporter;
        }

        /// <summary>
        /// Tem and Eftem share one strategy class, which receives the mode itself so it can tell
        /// the two apart; Stem gets its own strategy class, which is not given the mode.
        /// </summary>
        public IAutoFunctionStrategy Create(InstrumentMode instrumentMode)
        {
            switch (instrumentMode)
            {
                case InstrumentMode.Tem:
                case InstrumentMode.Eftem:
                return new AutoFunctionStrategyTemEftem(instrumentMode, microscope, autoFunctionsDefaultTemplatesModel, tacFactory, temAppSettings, autoFunctionsReporter);

                case InstrumentMode.Stem:
                return new AutoFunctionStrategyStem(microscope, autoFunctionsDefaultTemplatesModel, tacFactory, temAppSettings, autoFunctionsReporter);

                default:
                // Any other mode, including an undefined enum value, throws an ArgumentException
                // with no message, so callers must pass only the three supported modes.
                throw new ArgumentException();
            }
        }
    }
}
