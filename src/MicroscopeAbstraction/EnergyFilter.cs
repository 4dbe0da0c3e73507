/*
 * Wraps the optics' energy filter slit: its availability, insertion state, width range and width,
 * plus insert and retract commands. The filter object is fetched from the optics again on every
 * member access, and a null filter counts as no slit. Insert and retract log a failure and report
 * it as false instead of throwing.
 */
using System;
using Maps.LoggingService;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using OmpEnergyFilterInterface = Rendario.Applications.Common.Omp.Interface.IEnergyFilter;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <inheritdoc />
    public class EnergyFilter : IEnergyFilter
    {
        private readonly LoggingOptics optics;
        /// <summary>
        /// Re-evaluated on each use, so one member call may query the optics several times.
        /// </summary>
        private OmpEnergyFilterInterface OmpEnergyFilter => optics.EnergyFilter();

        public EnergyFilter(LoggingOptics optics)
        {
            this.optics = optics;
        }

        /// <inheritdoc />
        public bool IsSlitAvailable => OmpEnergyFilter != null && OmpEnergyFilter.IsSlitAvailable;

        /// <inheritdoc />
        public bool IsSlitInserted => IsSlitAvailable && OmpEnergyFilter.IsSlitInserted;

        /// <inheritdoc />
        public (double min, double max) SlitWidthRange
        {
            get
            {
                // There is no null check here or in the SlitWidth getter, so both need the filter
                // to be present. Callers can test IsSlitAvailable first.
                var range = OmpEnergyFilter.GetSlitWidthRange();
                return (range.Minimum, range.Maximum);
            }
        }

        /// <inheritdoc />
        public double SlitWidth
        {
            get
            {
                return OmpEnergyFilter.SlitWidth;
            }
            set
            {
                // With no filter, setting the width is silently ignored.
                if (OmpEnergyFilter == null)
                    return;

                // Out-of-range values throw before anything is written to the filter.
                if (!OmpEnergyFilter.GetSlitWidthRange().ContainsValue(value))
                {
                    throw new ArgumentOutOfRangeException(string.Format(Resources.EnergyFilter_SlitWidth_SlitWidthNotInsideRange, value));
                }
                OmpEnergyFilter.SlitWidth = value;
            }
        }

        /// <inheritdoc />
        public bool RetractSlit()
        {
            try
            {
                // Any exception, including one caused by a missing filter, is logged and turned
                // into false.
                OmpEnergyFilter.RetractSlit();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(this, Resources.EnergyFilter_RetractSlit_RetractingEnergyFilterSlitFailed, ex);
                return false;
            }
        }

        /// <inheritdoc />
        public bool InsertSlit()
        {
            try
            {
                OmpEnergyFilter.InsertSlit();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(this, Resources.EnergyFilter_InsertSlit_InsertingEnergyFilterSlitFailed, ex);
                return false;
            }
        }
    }
}
