/*
 * Decides which tiles lie inside the stage's travel area once the limits are narrowed by backlash
 * and a keep-away margin. It then either returns those tiles or sets each tile's queued flag to
 * match. Both public methods take the same path: read the four edges of the stored limits, narrow
 * them by backlash (optionally) and by the keep-away distance, then test each tile's computed
 * position against the narrowed box with inclusive bounds. Limits and distances are fixed at
 * construction and logged once. Besides tile flags, the only thing changed is the caller's
 * exclusion list, which DeQueueTilesOutsideStageLimits edits in place.
 */
#region using
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces;

using LoggingService = Maps.LoggingService;
using Props = Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
#endregion

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
    /// <summary>
    /// Helper for setting the queued state of tiles (tiles that should be part of an acquisition sequence)
    /// depending on whether they lie inside the stage limits.
    /// </summary>
    internal class TileAcquireStateHelper
    {
        #region variables
        /// <summary>
        /// Used by both public methods to turn the stored limits into four edges before they are
        /// narrowed.
        /// </summary>
        private readonly StageLimitsHelper stageLimitsHelper = new StageLimitsHelper();
        /// <summary>
        /// Each call recomputes its edges from these limits into locals, so narrowing never builds
        /// up across calls.
        /// </summary>
        private readonly Limits<Position> limits;
        private readonly Length backlashX;
        private readonly Length backlashY;
        /// <summary>
        /// Margin taken off every side of the box. It is applied after backlash, whether or not
        /// backlash is used.
        /// </summary>
        private readonly Length keepAwayDistance;
        #endregion

        #region construction
        /// <summary>
        /// Create an instance of the <see cref="TileAcquireStateHelper"/> class
        /// </summary>
        /// <param name="stageLimits">Stage exclusion boundaries for the defined stage limits.</param>
        /// <param name="configuredBacklashX">The configured backlash X value which is used when calculating the boundaries.</param>
        /// <param name="configuredBacklashY">The configured backlash Y value which is used when calculating the boundaries.</param>
        /// <param name="extraKeepAwayDistance">The configured extra keep-away distance which is used when calculating the boundaries.</param>
        internal TileAcquireStateHelper(Limits<Position> stageLimits, Length configuredBacklashX,
                                        Length configuredBacklashY, Length extraKeepAwayDistance)
        {
            limits     = stageLimits;
            backlashX  = configuredBacklashX;
            backlashY  = configuredBacklashY;
            keepAwayDistance = extraKeepAwayDistance;

            // Logs the configured limits and distances once per instance.
            LogInformation();
        }
        #endregion

        #region public methods

        /// <summary>
        /// Create a list of tiles that are inside the stage limits.
        /// </summary>
        /// <param name="positionCalculator">TilePosition calculator</param>
        /// <param name="rowsColumns">List with rows and columns</param>
        /// <param name="useBacklash">True to apply backlash to stage limits, otherwise false</param>
        /// <returns>List with row / column tuple items</returns>
        public IList<ValueTuple<int, int>> InsideBoundary(ITilePositionCalculator positionCalculator,
                                                          IEnumerable<ValueTuple<int, int>> rowsColumns,
                                                          bool useBacklash)
        {
            // Both arguments are checked before any work. A null raises NullReferenceException
            // with a resource message, not ArgumentNullException.
            if (positionCalculator == null)
            {
                throw new NullReferenceException(Props.Resources
                  .TileAcquireStateHelper_InsideBoundary_CannotCheckTileInsideLimits_TilePositionCalculatorIsNull);
            }

            if (rowsColumns == null)
            {
                throw new NullReferenceException(Props.Resources
                  .TileAcquireStateHelper_InsideBoundary_CannotCheckTileInsideLimits_ListWithTilesIsNull);
            }

            // The edges come back as out values and are then narrowed in place through ref
            // parameters.
            stageLimitsHelper.FindLimitsMinMax(limits, out Length limitXMin, out Length limitXMax,
                                                       out Length limitYMin, out Length limitYMax);

            // Backlash comes off first, then the keep-away margin, so the two add up on each side.
            // Example: X from -1000 to 1000 µm with 20 µm backlash and a 50 µm margin leaves -930
            // to 930 µm. With useBacklash false it leaves -950 to 950 µm.
            CompensateForBacklash(useBacklash, ref limitXMax, ref limitXMin, ref limitYMax, ref limitYMin);
            CompensateForKeepAwayLimit(ref limitXMax, ref limitXMin, ref limitYMax, ref limitYMin);


            // Returns only the pairs whose positions fall inside the narrowed box, in input order.
            // Tiles with no computed position are left out.
            return CreateListForTilesInsideStageLimits(positionCalculator, rowsColumns,
                                                       limitXMin, limitXMax, limitYMin, limitYMax);
        }

        /// <summary>
        /// Check if tiles are outside the defined stage limits. If a tile is outside the limits,
        /// its queued state is set to false; tiles inside the limits are queued.
        /// </summary>
        /// <param name="positionCalculator">Tile Position Calculator</param>
        /// <param name="exclusionRowColumnList">List with rows and columns of tiles that conform to
        /// the exclusion criteria (i.e. should not be part of a stitch/acquisition); use this list
        /// to check if tile is still inside the limits (i.e. has changed so that queued state should
        /// be set to true).</param>
        /// <param name="useBacklash">True to apply backlash to stage limits, otherwise false</param>
        public void DeQueueTilesOutsideStageLimits(ITilePositionCalculator positionCalculator,
                                                   IList<ValueTuple<int, int>> exclusionRowColumnList,
                                                   bool useBacklash)
        {
            if (positionCalculator == null)
            {
                throw new NullReferenceException(Props.Resources
                       .TileAcquireStateHelper_DeQueueTilesOutsideStageLimits_CannotCheckTileAcquireState_TilePositionCalculatorIsNull);
            }
            
            if (exclusionRowColumnList == null)
            {
                throw new NullReferenceException(Props.Resources
                        .TileAcquireStateHelper_DeQueueTilesOutsideStageLimits_CannotCheckTileAcquireState_ListWithTilesIsNull);
            }

            // Same narrowing as InsideBoundary, so both methods agree on which tiles are inside.
            stageLimitsHelper.FindLimitsMinMax(limits, out Length limitXMin, out Length limitXMax,
                                                      out Length limitYMin, out Length limitYMax);

            CompensateForBacklash(useBacklash, ref limitXMax, ref limitXMin, ref limitYMax, ref limitYMin);
            CompensateForKeepAwayLimit(ref limitXMax, ref limitXMin, ref limitYMax, ref limitYMin);

            // Sets the queued flag on the layer's tiles and may remove entries from the exclusion
            // list. The list must therefore accept Remove, as a read-only list would throw
            // NotSupportedException.
            UpdateQueuedStateForTileSet(positionCalculator, exclusionRowColumnList,
                                        limitXMin, limitXMax, limitYMin, limitYMax);

            // Runs after the per-tile loop, so the layer's UpdateQueuedState sees the final flags.
            UpdateQueuedStateAcrossAdapter(positionCalculator);
        }
        #endregion

        #region private methods
        private void CompensateForBacklash(bool useBackLash,
                                           ref Length xMax, ref Length xMin, ref Length yMax, ref Length yMin)
        {
            // With useBackLash false the edges pass through unchanged.
            if (useBackLash)
            {
                // When an axis range is narrower than twice the backlash, narrowing makes min
                // exceed max. This only logs a warning and still narrows, so no tile can pass the
                // inside test on that axis. Example: X from 0 to 30 µm with 20 µm backlash gives
                // min 20 and max 10.
                if (xMax - xMin < 2 * backlashX)
                {
                    LoggingService.Log.Warning(this, string.Format(Props.Resources
                                     .TileAcquireStateHelper_CompensateForBacklash_InvalidBacklashXConfiguration,
                                     xMin, xMax, backlashX));
                }

                if (yMax - yMin < 2 * backlashY)
                {
                    LoggingService.Log.Warning(this, string.Format(Props.Resources
                                .TileAcquireStateHelper_CompensateForBacklash_InvalidBacklashYConfiguration,
                                yMin, yMax, backlashY));
                }

                // Each side moves inward by one backlash, so the usable width on that axis shrinks
                // by twice the backlash.
                xMin = xMin + backlashX;
                xMax = xMax - backlashX;

                yMin = yMin + backlashY;
                yMax = yMax - backlashY;
            }
        }

        private void CompensateForKeepAwayLimit(ref Length xMax, ref Length xMin, ref Length yMax, ref Length yMin)
        {
            // Same guard as for backlash, but the range checked here is already reduced by
            // backlash when that was applied. A warning is logged, and the inverted box that
            // follows keeps every tile outside on that axis.
            if (xMax - xMin < 2 * keepAwayDistance)
            {
                LoggingService.Log.Warning(this, string.Format(Props.Resources
                            .TileAcquireStateHelper_CompensateForKeepAwayLimit_InvalidKeepAwayDistanceForXAxis,
                            xMin, xMax, keepAwayDistance));
            }

            if (yMax - yMin < 2 * keepAwayDistance)
            {
                LoggingService.Log.Warning(this, string.Format(Props.Resources
                            .TileAcquireStateHelper_CompensateForKeepAwayLimit_InvalidKeepAwayDistanceForYAxis,
                            yMin, yMax, keepAwayDistance));
            }

            // One margin serves both axes, unlike backlash, which has separate X and Y values.
            // Example: Y from -500 to 500 µm with a 100 µm margin leaves -400 to 400 µm.
            xMin = xMin + keepAwayDistance;
            xMax = xMax - keepAwayDistance;

            yMin = yMin + keepAwayDistance;
            yMax = yMax - keepAwayDistance;
        }

        private IList<ValueTuple<int, int>> CreateListForTilesInsideStageLimits
                                            (ITilePositionCalculator positionCalculator,
                                             IEnumerable<ValueTuple<int, int>> rowsColumns,
                                             Length xMin, Length xMax, Length yMin, Length yMax)
        {
            // A new list is built on each call; the input sequence is enumerated once and not
            // modified.
            List<ValueTuple<int, int>> rowColumnInsideBoundaryList = new List<ValueTuple<int, int>>();

            foreach (ValueTuple<int, int> rowColumn in rowsColumns)
            {
                AddTileWhenInsideStageLimits(positionCalculator,
                                             xMin, xMax, yMin, yMax,
                                             rowColumn, rowColumnInsideBoundaryList);
            }

            return rowColumnInsideBoundaryList;
        }

        private void UpdateQueuedStateForTileSet(ITilePositionCalculator positionCalculator,
                                                 IList<ValueTuple<int, int>> exclusionRowColumnList,
                                                    Length xMin, Length xMax, Length yMin, Length yMax)
        {
            // Every tile on the layer is visited, not only those in the exclusion list.
            positionCalculator.TileLayer.SuspendTileUpdates = true; // avoid triggering repaint of each tile and save time

            foreach (ITile tile in positionCalculator.TileLayer.Tiles)
            {
                UpdateQueuedStateForSingleTile(positionCalculator, exclusionRowColumnList,
                                               xMin, xMax, yMin, yMax, tile);
            }

            positionCalculator.TileLayer.SuspendTileUpdates = false; // repaint the tiles across the adapter
        }

        private void UpdateQueuedStateAcrossAdapter(ITilePositionCalculator positionCalculator)
        {
            positionCalculator.TileLayer.UpdateQueuedState(); // dequeue all the tiles in the MapsOnDesktop.exe
        }

        private void AddTileWhenInsideStageLimits(ITilePositionCalculator positionCalculator,
                                                  Length xMin, Length xMax, Length yMin, Length yMax,
                                                  ValueTuple<int, int> rowColumn,
                                                  IList<ValueTuple<int, int>> rowColumnInsideBoundaryList)
        {
            // CalcTilePosition takes the column first, then the row, while the tuples hold the row
            // in Item1 and the column in Item2; hence the swapped order.
            Position tilePosition = positionCalculator.CalcTilePosition(rowColumn.Item2, rowColumn.Item1);

            // A tile whose position has no X or Y cannot be tested and is left out of the result.
            if (!tilePosition.X.HasValue || !tilePosition.Y.HasValue)
            {
                return;
            }

            Length tileX = tilePosition.X.Value;
            Length tileY = tilePosition.Y.Value;

            // Bounds are inclusive, so a tile exactly on a narrowed edge counts as inside.
            // Inverted bounds from an oversized backlash or margin let nothing pass.
            if (tileX >= xMin && tileX <= xMax && tileY >= yMin && tileY <= yMax)
            {
                rowColumnInsideBoundaryList.Add(rowColumn);
            }
        }

        private void UpdateQueuedStateForSingleTile(ITilePositionCalculator positionCalculator,
                                                    IList<ValueTuple<int, int>> exclusionRowColumnList,
                                                    Length xMin, Length xMax, Length yMin, Length yMax,
                                                    ITile tile)
        {
            // Tiles already acquired or destroyed keep their queued flag as it is.
            if (tile.Acquired || tile.IsDestroyed)
            {
                return;
            }

            Position tilePosition = positionCalculator.CalcTilePosition(tile.Column, tile.Row);

            if (!tilePosition.X.HasValue || !tilePosition.Y.HasValue)
            {
                // Tiles without a computed position keep their current flag.
                return;
            }

            Length tileX = tilePosition.X.Value;
            Length tileY = tilePosition.Y.Value;

            // Same inclusive test as AddTileWhenInsideStageLimits, so both public methods classify
            // a tile the same way.
            bool isInsideLimits = (tileX >= xMin && tileX <= xMax && tileY >= yMin && tileY <= yMax);

            // This returns before the flag is written, so an excluded tile inside the limits keeps
            // its current queued value and its exclusion entry. Tuple equality compares row and
            // column by value.
            if (isInsideLimits && exclusionRowColumnList.Contains((tile.Row, tile.Column)))
            {
                return; // tile is inside limits and part of the exclusion list -> do not queue
            }

            // An excluded tile that is now outside loses its exclusion entry and is dequeued
            // below. If a later call finds it inside again, it is queued, because the entry is
            // gone.
            if (!isInsideLimits && exclusionRowColumnList.Contains((tile.Row, tile.Column)))
            {
                exclusionRowColumnList.Remove((tile.Row, tile.Column));
            }

            // Each tile that reaches this point is queued exactly when it lies inside the narrowed
            // box.
            tile.Queued = isInsideLimits;
        }

        private void LogInformation()
        {
            // A failure while building or writing the message is logged as an error instead of
            // escaping the constructor.
            try
            {
                // Each unset limit coordinate is printed as "not set" instead of reading Value,
                // which would throw on a missing coordinate.
                string logMessageText = "Information on TileAcquireStateHelper:" + Environment.NewLine +
                                        "StageLimits Min X: " +
                                        (limits.Min.X.HasValue ? limits.Min.X.Value.ToString() : "not set") +
                                        Environment.NewLine +
                                        "StageLimits Min Y: " +
                                        (limits.Min.Y.HasValue ? limits.Min.Y.Value.ToString() : "not set") +
                                        Environment.NewLine +
                                        "StageLimits Max X: " +
                                        (limits.Max.X.HasValue ? limits.Max.X.Value.ToString() : "not set") +
                                        Environment.NewLine +
                                        "StageLimits Max Y: " +
                                        (limits.Max.Y.HasValue ? limits.Max.Y.Value.ToString() : "not set") +
                                        Environment.NewLine +
                                        "BacklashX: " + backlashX.ToString() + Environment.NewLine +
                                        "BacklashY: " + backlashY.ToString() + Environment.NewLine +
                                        "KeepAwayDistance: " + keepAwayDistance.ToString();

                LoggingService.Log.Info(this, logMessageText);
            }
            catch (Exception ex)
            {
                LoggingService.Log.Error(this, Props.Resources.TileAcquireStateHelper_LogInformation_ExceptionOccured, ex);
            }
        }
        #endregion
    }
}
