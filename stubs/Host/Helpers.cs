// Stand-in for the host application's plug-in API: helper results and the tile-overlap check of Maps.Plugins.Data.Helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Data.Helpers.Result;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Data.Helpers.Result
{
    /// <summary>Success, or failure with an error message.</summary>
    public class Result
    {
        protected Result(bool isSuccess, string error)
        {
            if (!isSuccess && string.IsNullOrEmpty(error))
            {
                throw new ArgumentException("A failure needs an error message.", nameof(error));
            }

            IsSuccess = isSuccess;
            Error = isSuccess ? string.Empty : error;
        }

        public bool IsSuccess { get; }

        /// <summary>The error message; empty on success.</summary>
        public string Error { get; }

        public static Result Ok() => new Result(true, null);

        public static Result Fail(string error) => new Result(false, error);

        public static Result<T> Ok<T>(T value) => new Result<T>(value, true, null);

        public static Result<T> Fail<T>(string error) => new Result<T>(default, false, error);

        /// <summary>Success when all are; otherwise a failure whose error joins the failures' errors, one a line.</summary>
        public static Result Combine(IEnumerable<Result> results)
        {
            var errors = results.Where(r => !r.IsSuccess).Select(r => r.Error).ToList();
            return errors.Count == 0 ? Ok() : Fail(string.Join(Environment.NewLine, errors));
        }

        public override string ToString() => IsSuccess ? "Success" : "Failure: " + Error;
    }

    /// <summary>A value, or failure with an error message.</summary>
    public class Result<T> : Result
    {
        protected internal Result(T value, bool isSuccess, string error)
            : base(isSuccess, error)
        {
        }
    }
}

namespace Maps.Plugins.Data.Helpers.Tile
{
    /// <summary>The overlap of neighbouring tiles, a fraction of a tile (0.1 = 10 %), checked against a layer's limits.</summary>
    public sealed class TileOverlap
    {
        private TileOverlap(double value)
        {
            Value = value;
        }

        public double Value { get; }

        /// <summary>Fails when the overlap is not a number or lies outside [OverlapMin, OverlapMax] of the limits.</summary>
        public static Result<TileOverlap> Create(double overlap, ITileLayerLimits limits)
        {
            if (limits == null)
            {
                throw new ArgumentNullException(nameof(limits));
            }

            if (double.IsNaN(overlap) || double.IsInfinity(overlap))
            {
                return Result.Result.Fail<TileOverlap>("The tile overlap is not a number.");
            }

            if (overlap < limits.OverlapMin || overlap > limits.OverlapMax)
            {
                return Result.Result.Fail<TileOverlap>(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "The tile overlap {0:0.##} % is outside the allowed range {1:0.##} % to {2:0.##} %.",
                    overlap * 100, limits.OverlapMin * 100, limits.OverlapMax * 100));
            }

            return Result.Result.Ok(new TileOverlap(overlap));
        }

        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
