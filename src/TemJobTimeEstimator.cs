/*
 * Estimates how long a tile-set acquisition will take by adding up a cost for each queued tile,
 * row by row. CalculateJobTime first refreshes every step estimate. Each one uses the job time
 * tracker's average when it is positive and otherwise the default duration estimates. Tile
 * acquisition can also come from STEM frame time, an analytics dataset or the TEM exposure time.
 * The cost of a tile is acquisition, saving, the stage move from the previous queued tile, and
 * setup plus run time for the auto-functions that apply to it. firstTileCoord is kept across calls
 * while a job is running.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Common.PerseusBase;

using System;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    class TemJobTimeEstimator
    {
        private readonly IMicroscope microscope;
        private readonly ITemTileLayerManager tileLayerManager;
        private readonly ITemJobTimeTracker jobTimeTracker;
        private readonly IDefaultDurationEstimates defaultDurationEstimates;

        /// <summary>
        /// This is the first queued tile seen by CalculateJobTime. It is kept between calls while
        /// the job state is Running, so Once auto-functions and the extra first-tile setup stay
        /// tied to the job's original first tile. Once that tile is no longer queued, neither cost
        /// is counted again.
        /// </summary>
        private TileCoordinates firstTileCoord = null;

        /// <summary>
        /// These cached estimates are filled by GetDurationEstimates at the start of each
        /// CalculateJobTime call, before the tile loop reads them.
        /// </summary>
        private TimeSpan tileAcquisitionEstimate;
        private TimeSpan moveStageEstimate;
        private TimeSpan saveTileImageEstimate;
        private TimeSpan microscopeSetupEstimate;
        private TimeSpan autoFocusExecutionEstimate;
        private TimeSpan autoEucentricExecutionEstimate;
        private TimeSpan autoOptistemExecutionEstimate;

        public TemJobTimeEstimator(IMicroscope microscope, ITemTileLayerManager tileLayerManager, ITemJobTimeTracker jobTimeTracker, IDefaultDurationEstimates defaultDurationEstimates)
        {
            this.microscope = microscope;
            this.tileLayerManager = tileLayerManager;
            this.jobTimeTracker = jobTimeTracker;
            this.defaultDurationEstimates = defaultDurationEstimates;
        }

        /// <summary>
        /// A move from no previous tile, to the same row or an earlier one, or to a target at
        /// column 0 that is flagged IsLastColumn, costs one stage move. Otherwise the stage move is
        /// scaled by integer steps of 20 columns. Settling time is added to every move between
        /// different tiles.
        /// </summary>
        private TimeSpan GetStageMoveTime(TileCoordinates current, TileCoordinates target, ITemAcquisitionParameters acqParams)
        {
            if (current == target)
            {
                // no time for null move
                return TimeSpan.Zero;
            }

            var estimate = moveStageEstimate;
            // StageSettlingTime is given in seconds, and null counts as no settling.
            var settlingTime = TimeSpan.FromSeconds(acqParams.StageSettlingTime ?? 0);

            if (current == null || target.Row < current.Row + 1 || (target.Column == 0 && target.IsLastColumn))
            {
                return estimate + settlingTime;
            }

            // The cast to long keeps the column difference signed before Math.Abs. The division is
            // integer division. For example, going from column 30 to column 0 gives (30+1)/20+1 =
            // 2 stage moves, while going from column 5 gives (5+1)/20+1 = 1.
            return TimeSpan.FromSeconds(estimate.TotalSeconds * ((Math.Abs((long)current.Column - target.Column) + 1) / 20 + 1)) + settlingTime;
        }

        /// <summary>
        /// This returns zero when tileLayer or its acquisition parameters are null. Any state other
        /// than Running clears firstTileCoord, so the next queued tile is treated as the job's
        /// start again.
        /// </summary>
        public TimeSpan CalculateJobTime(ITileLayer tileLayer, JobState jobState)
        {
            var totalTime = TimeSpan.Zero;
            ITemAcquisitionParameters acqParams = tileLayerManager.GetTileLayerParameters(tileLayer);
            if (tileLayer != null && acqParams != null)
            {
                GetDurationEstimates(tileLayer, acqParams);
                if (jobState != JobState.Running)
                {
                    firstTileCoord = null; // Reset request to re-run auto-functions
                }

                TileCoordinates prevCoord = null;
                for (int row = 0; row < tileLayer.Rows; row++)
                {
                    for (int col = 0; col < tileLayer.Columns; col++)
                    {
                        // Tiles is indexed as [column, row], the reverse of the loop nesting.
                        if (tileLayer.Tiles[col, row].Queued)
                        {
                            var currentCoord = new TileCoordinates(tileLayer, (uint)row, (uint)col);

                            // The auto-functions for this tile are chosen before firstTileCoord is
                            // set. On the very first queued tile, firstTileCoord is still null, so
                            // Once counts as applying, and that is the same tile recorded as first
                            // just below.
                            var afsForTile = acqParams.AutoFunctions.Where((af) => IsAutoFunctionUsedOnTile(af, row, col, acqParams)).ToList();
                            if (firstTileCoord == null)
                            {
                                firstTileCoord = currentCoord;
                            }

                            var time = tileAcquisitionEstimate;
                            time += saveTileImageEstimate;
                            time += GetStageMoveTime(prevCoord, currentCoord, acqParams);
                            prevCoord = currentCoord;

                            // The first tile pays one extra setup. With one Once auto-focus it
                            // pays three setups in all: one as first tile, one because
                            // auto-functions apply, and one for the auto-focus itself, plus the
                            // auto-focus run time.
                            if (firstTileCoord?.Row == currentCoord.Row && firstTileCoord?.Column == currentCoord.Column)
                            {
                                time += microscopeSetupEstimate;
                            }

                            // One setup is charged for having any auto-functions at all, and the
                            // loop below adds one more for each function. So two functions on a
                            // tile cost three setups.
                            if (afsForTile.Any())
                            {
                                time += microscopeSetupEstimate;
                            }

                            foreach (IAutoFunction af in afsForTile)
                            {
                                time += microscopeSetupEstimate;
                                time += GetAutoFunctionExecutionDurationEstimate(af.Definition.Type);
                            }
                            totalTime += time;
                        }
                    }
                }
            }
            return totalTime;
        }

        /// <summary>
        /// An unknown AutoFunctionType throws, and the exception passes out of CalculateJobTime.
        /// </summary>
        private TimeSpan GetAutoFunctionExecutionDurationEstimate(AutoFunctionType afType)
        {
            switch (afType)
            {
                case AutoFunctionType.AutoFocus:
                    return autoFocusExecutionEstimate;

                case AutoFunctionType.AutoEucentric:
                    return autoEucentricExecutionEstimate;

                case AutoFunctionType.OptiStem:
                    return autoOptistemExecutionEstimate;

                default:
                    throw new ArgumentOutOfRangeException(nameof(afType), afType, $"Unknown AutoFunctionType: {afType}");
            }
        }

        /// <summary>
        /// A null auto-function never applies. Once applies to the first queued tile, or to any
        /// tile while no first tile is known. Local applies to every tile. SelectedTiles applies
        /// only when its list GUID is set, a list with that GUID exists, and the list contains this
        /// row and column. Any other mode does not apply.
        /// </summary>
        private bool IsAutoFunctionUsedOnTile(IAutoFunction autoFunction, int row, int column, ITemAcquisitionParameters acqParams)
        {
            if (autoFunction == null)
            {
                return false;
            }

            var afSettings = autoFunction.Settings;
            switch (afSettings.Mode)
            {
                case AutoFunctionMode.Once:
                    return (firstTileCoord == null) || ((firstTileCoord.Row == row) && (firstTileCoord.Column == column));

                case AutoFunctionMode.Local:
                    return true;

                case AutoFunctionMode.SelectedTiles:
                    if (afSettings.SelectedTileListGuid.HasValue)
                    {
                        var afSelectedTileList = acqParams.AutoFunctionSelectedTileLists.FirstOrDefault(t => t.Guid == afSettings.SelectedTileListGuid.Value);
                        if (afSelectedTileList != null)
                        {
                            return afSelectedTileList.SelectedTiles.Any(selectedCoord => selectedCoord.Row == row && selectedCoord.Column == column);
                        }
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Every estimate is read again on each call, so new tracker averages recorded during a run
        /// change the next estimate.
        /// </summary>
        private void GetDurationEstimates(ITileLayer tileLayer, ITemAcquisitionParameters acqParams)
        {
            tileAcquisitionEstimate = GetTileAcquisitionDurationEstimate(tileLayer, acqParams);
            moveStageEstimate = GetMoveStageDurationEstimate();
            saveTileImageEstimate = GetSaveTileImageDurationEstimate();
            microscopeSetupEstimate = GetMicroscopeSetupDurationEstimate();
            autoFocusExecutionEstimate = GetAutoFocusExecutionDurationEstimate();
            autoEucentricExecutionEstimate = GetAutoEucentricExecutionDurationEstimate();
            autoOptistemExecutionEstimate = GetAutoOptistemExecutionDurationEstimate();
        }

        /// <summary>
        /// Priority order for STEM parameters in STEM mode: first the analytics dataset's estimate
        /// when analytics acquisition is enabled, then the frame time for the dwell time and
        /// resolution (taken as seconds). After that comes the tracker average, then for TEM or
        /// EFTEM the exposure time times 2 plus 1 second, and last the default. So with STEM
        /// resolution and dwell time set, the tracker is never consulted.
        /// </summary>
        public TimeSpan GetTileAcquisitionDurationEstimate(ITileLayer tileLayer, ITemAcquisitionParameters acqParams)
        {
            if (microscope.InstrumentMode == InstrumentMode.Stem && acqParams is IAcquisitionParametersStem stemAcqParams)
            {
                if (tileLayer.IsAnalyticsAvailable())
                {
                    var analyticsDataset = tileLayer.GetAnalyticsDataset();
                    if (analyticsDataset.IsAcquisitionEnabled)
                    {
                        return analyticsDataset.EstimatedTime;
                    }
                }

                if (stemAcqParams.Resolution.HasValue && stemAcqParams.DwellTime.HasValue)
                {
                    return TimeSpan.FromSeconds(microscope.AcquisitionStem.GetFrameTime(stemAcqParams.DwellTime.Value, new Size(stemAcqParams.Resolution.Value.Width, stemAcqParams.Resolution.Value.Height)));
                }
            }

            // The tracker may be null, and only a positive average counts. A missing or zero
            // average falls through to the next source.
            if (jobTimeTracker?.TileAcquisition.HasValue == true && jobTimeTracker.TileAcquisition.Value > 0)
            {
                return TimeSpan.FromMilliseconds(jobTimeTracker.TileAcquisition.Value);
            }

            if (microscope.InstrumentMode == InstrumentMode.Tem || microscope.InstrumentMode == InstrumentMode.Eftem)
            {
                if (acqParams is IAcquisitionParametersTemEftem temEftemAcqParams)
                {
                    if (temEftemAcqParams.ExposureTime.HasValue)
                    {
                        // For example, an exposure of 0.5 s gives 0.5 × 2 + 1 = 2 s for each tile.
                        return TimeSpan.FromSeconds(temEftemAcqParams.ExposureTime.Value * 2.0 + 1.0);
                    }
                }
            }

            return TimeSpan.FromMilliseconds(defaultDurationEstimates.TileAcquisition);
        }

        /// <summary>
        /// This follows the same pattern as the other step estimates: a positive tracker average
        /// wins, otherwise the default estimate is used. Both values are taken as milliseconds.
        /// </summary>
        public TimeSpan GetMoveStageDurationEstimate()
        {
            if (jobTimeTracker?.MoveStage.HasValue == true && jobTimeTracker.MoveStage.Value > 0)
            {
                return TimeSpan.FromMilliseconds(jobTimeTracker.MoveStage.Value);
            }

            return TimeSpan.FromMilliseconds(defaultDurationEstimates.MoveStage);
        }

        public TimeSpan GetSaveTileImageDurationEstimate()
        {
            if (jobTimeTracker?.SaveTileImage.HasValue == true && jobTimeTracker.SaveTileImage.Value > 0)
            {
                return TimeSpan.FromMilliseconds(jobTimeTracker.SaveTileImage.Value);
            }

            return TimeSpan.FromMilliseconds(defaultDurationEstimates.SaveTileImage);
        }

        public TimeSpan GetMicroscopeSetupDurationEstimate()
        {
            if (jobTimeTracker?.MicroscopeSetup.HasValue == true && jobTimeTracker.MicroscopeSetup.Value > 0)
            {
                return TimeSpan.FromMilliseconds(jobTimeTracker.MicroscopeSetup.Value);
            }

            return TimeSpan.FromMilliseconds(defaultDurationEstimates.MicroscopeSetup);
        }

        public TimeSpan GetAutoFocusExecutionDurationEstimate()
        {
            if (jobTimeTracker?.AutoFocusExecution.HasValue == true && jobTimeTracker.AutoFocusExecution.Value > 0)
            {
                return TimeSpan.FromMilliseconds(jobTimeTracker.AutoFocusExecution.Value);
            }

            return TimeSpan.FromMilliseconds(defaultDurationEstimates.AutoFocusExecution);
        }

        public TimeSpan GetAutoEucentricExecutionDurationEstimate()
        {
            if (jobTimeTracker?.AutoEucentricExecution.HasValue == true && jobTimeTracker.AutoEucentricExecution.Value > 0)
            {
                return TimeSpan.FromMilliseconds(jobTimeTracker.AutoEucentricExecution.Value);
            }

            return TimeSpan.FromMilliseconds(defaultDurationEstimates.AutoEucentricExecution);
        }

        private TimeSpan GetAutoOptistemExecutionDurationEstimate()
        {
            if (jobTimeTracker?.AutoOptistemExecution.HasValue == true && jobTimeTracker.AutoOptistemExecution.Value > 0)
            {
                return TimeSpan.FromMilliseconds(jobTimeTracker.AutoOptistemExecution.Value);
            }

            return TimeSpan.FromMilliseconds(defaultDurationEstimates.AutoOptistemExecution);
        }

    }
}
