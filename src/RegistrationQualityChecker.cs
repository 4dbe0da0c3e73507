/*
 * Grades a tile set's registration through chainable checks: each Check method scores one aspect
 * as High, Medium or Low, appends a result carrying a hint unless the score is High, logs the
 * score and returns the checker. GetResult wraps a copy of the results collected so far, and Reset
 * starts a new list for the next tile set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class RegistrationQualityChecker : IRegistrationQualityChecker
    {
        /// <summary>
        /// Accumulates across calls until Reset; each check call adds exactly one entry, so
        /// repeating a check adds it twice.
        /// </summary>
        List<RegistrationQualityCheckResult> results = new List<RegistrationQualityCheckResult>();

        public RegistrationQuality GetResult()
        {
            // The copy keeps the returned quality fixed when further checks run on this checker.
            return new RegistrationQuality(results.ToList());
        }

        public void Reset()
        {
            results = new List<RegistrationQualityCheckResult>();
        }

        public RegistrationQualityChecker CheckInvalidRegistrationCount(int failedRegistrations)
        {
            var score = RegistrationQualityScore.High;
            // 0 failures is High, 1 or 2 Medium, 3 or more Low.
            if (failedRegistrations > 2)
            {
                score = RegistrationQualityScore.Low;
            }
            else if (failedRegistrations > 0)
            {
                score = RegistrationQualityScore.Medium;
            }

            var hint = @"Correction could not be computed for some tile overlaps. " + Environment.NewLine + Environment.NewLine +
                          "Consider repositioning the tile set or improving acquisition conditions.";
            results.Add(new RegistrationQualityCheckResult(score, score != RegistrationQualityScore.High ? hint : null));
            Log.Info(this, $"Count of invalid registrations check score: {score}");
            return this;
        }

        public RegistrationQualityChecker CheckTileSetOverlapSize(ITileLayer tileLayer)
        {
            var score = RegistrationQualityScore.High;
            // Overlaps are fractions of the tile size and the worse axis decides: 0.15 horizontal
            // with 0.25 vertical gives Medium, 0.05 on either axis gives Low.
            if (tileLayer.HorizontalOverlap < 0.10 || tileLayer.VerticalOverlap < 0.10)
            {
                score = RegistrationQualityScore.Low;
            }
            else if (tileLayer.HorizontalOverlap < 0.20 || tileLayer.VerticalOverlap < 0.20)
            {
                score = RegistrationQualityScore.Medium;
            }

            var hint = "It is recommended to use at least 20% overlap between tiles for best correction result.";
            results.Add(new RegistrationQualityCheckResult(score, score != RegistrationQualityScore.High ? hint : null));
            Log.Info(this, $"Tile set overlap size check score: {score}");
            return this;
        }

        public RegistrationQualityChecker CheckTileSetDimensions(ITileLayer tileLayer)
        {
            var score = RegistrationQualityScore.High;
            // A single row or column, or fewer than 4 tiles, is Low; a non-square grid or fewer
            // than 9 tiles is Medium. Example: 2x2 is Medium, 3x4 Medium, 3x3 High.
            if (tileLayer.Rows == 1 || tileLayer.Columns == 1 || tileLayer.CountTiles() < 4)
            {
                score = RegistrationQualityScore.Low;
            }
            else if (tileLayer.Rows != tileLayer.Columns || tileLayer.CountTiles() < 9)
            {
                score = RegistrationQualityScore.Medium;
            }

            var hint = "It is recommended to use square tile set with at least 3x3 dimensions for best correction result.";
            results.Add(new RegistrationQualityCheckResult(score, score != RegistrationQualityScore.High ? hint : null));
            Log.Info(this, $"Tile set dimensions check score: {score}");
            return this;
        }

        public RegistrationQualityChecker CheckCorrectionErrorMargin(ITileLayer tileLayer, double errorMargin)
        {
            // Width of the overlap strip in meters, so errorMargin must be given in meters too.
            var horizontalDistance = tileLayer.HorizontalOverlap * tileLayer.TileHfw.Meters; 
            var verticalDistance = tileLayer.VerticalOverlap * tileLayer.TileVfw.Meters;

            var score = RegistrationQualityScore.High;
            // Example: 20% overlap of a 10 µm tile is 2 µm; an error margin of 0.4 µm gives 0.2,
            // above 0.15 but not 0.30, so Medium. Zero overlap makes the ratio infinite and the
            // score Low for any positive margin.
            if (errorMargin / horizontalDistance > 0.30 || errorMargin / verticalDistance > 0.30)
            {
                score = RegistrationQualityScore.Low;
            }
            else if (errorMargin / horizontalDistance > 0.15 || errorMargin / verticalDistance > 0.15)
            {
                score = RegistrationQualityScore.Medium;
            }

            var hint = "Could not compute consistent correction across the whole tile set." +
                          " There is large error margin on a portion of the tile set. " + System.Environment.NewLine + System.Environment.NewLine +
                          "Consider using different stitching profile, repositioning the tile set, or improving acquisition conditions.";
            results.Add(new RegistrationQualityCheckResult(score, score != RegistrationQualityScore.High ? hint : null));
            Log.Info(this, $"Error margin check score: {score}");
            return this;
        }

        public RegistrationQualityChecker CheckTilingErrorSize(ITileLayer tileLayer, double averageTilingError)
        {
            // The error is compared to the horizontal tile width alone: 1 µm over a 10 µm tile
            // gives 0.1, above 0.08 but not 0.15, so Medium.
            var tileDistance = tileLayer.TileHfw.Meters;
	        var score = RegistrationQualityScore.High;
            if (averageTilingError / tileDistance > 0.15)
            {
                score = RegistrationQualityScore.Low;
            }
            else if ((averageTilingError / tileDistance) > 0.08)
            {
                score = RegistrationQualityScore.Medium;
            }

            var hint = "The computed correction is very large. Consider improving the magnification calibration of the system.";
            results.Add(new RegistrationQualityCheckResult(score, score != RegistrationQualityScore.High ? hint : null));
            Log.Info(this, $"Tiling error check score: {score}");
            return this;
        }

    }
}
