using System;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>
    ///     Coordinates of a tile within a specific tilelayer.
    /// </summary>
    public class TileCoordinate
    {
        /// <summary>
        ///     Createas a tile coordinate.
        /// </summary>
        /// <param name="parentTileLayer">parentTileLayer: the tilelayer to which the tilecoordinate belongs.</param>
        /// <param name="row">Row-coordinate of this tilecoordinate.</param>
        /// <param name="column">Column-coordinate of this tilecoordinate.</param>
        public TileCoordinate(ITileLayer parentTileLayer, uint row, uint column)
        {
            // Runs before the range check; with zero rows, the Rows - 1 in IsLastRow would wrap
            // around as uint.
            ThrowIfTileLayerSizeIncorrect(parentTileLayer);
            ThrowIfCoordOutOfRange(parentTileLayer, row, column);

            parent = parentTileLayer;
            Row = row;
            Column = column;
        }

        /// <summary>Tilelayer to which this tile belongs</summary>
        private readonly ITileLayer parent;

        /// <summary>Row-coordinate of this tilecoordinate.</summary>
        public uint Row { get; }


        /// <summary>
        ///     Column-coordinate of this tilecoordinate.
        /// </summary>
        public uint Column { get; }


        public string ToDisplayString() {
            // Shows one-based values with the column first, e.g. Row 0, Column 2 shows as "[3,1]".
            return $"[{Column + 1},{Row + 1}]";
        }


        private static void ThrowIfCoordOutOfRange(ITileLayer tileLayer, uint row, uint column)
        {
            // Coordinates are uint, so only the upper bounds need checking.
            if (row < tileLayer.Rows && column < tileLayer.Columns) return;
            throw new ArgumentException(
                $"The row-column coordinate [{row},{column}] is outside the tile layers boundaries " +
                $"(Rows = {tileLayer.Rows}, Columns = {tileLayer.Columns}).");
        }

        private static void ThrowIfTileLayerSizeIncorrect(ITileLayer tileLayer)
        {
            if (tileLayer.Rows == 0 || tileLayer.Columns == 0)
                throw new NotSupportedException("Tilelayers of zero rows or columns are not supported");
        }

        /// <summary>
        ///     Returns true if this is the last tile (corner).
        /// </summary>
        public bool IsLastTile => IsLastRow && IsLastColumn;

        /// <summary>
        ///     Returns true if this is the last row.
        /// </summary>
        public bool IsLastRow => Row == (parent.Rows - 1);

        /// <summary>
        ///     Returns true if this is the last column.
        /// </summary>
        public bool IsLastColumn => Column == (parent.Columns - 1);

        /// <summary>
        ///     Retruns the next tilecoordinate (SERPENTINE order).
        /// </summary>
        public TileCoordinate Next
        {
            get
            {
                if (IsLastTile) return null;
                // Walks in row order, not serpentine: after the last column it goes back to column
                // 0 of the next row, e.g. in 2x3 [r0,c2] is followed by [r1,c0].
                var col = IsLastColumn ? 0 : Column + 1;
                var row = IsLastColumn ? Row + 1 : Row;
                return new TileCoordinate(parent, row, col);
            }
        }

        /// <summary>
        ///     Retruns the next tilecoordinate that will actually be acquired.
        /// </summary>
        public TileCoordinate NextQueued => GetNextQueued(this);


        /// <summary>
        ///     Gets the first queued tile coordinate of a tileset
        /// </summary>
        public static TileCoordinate GetFirstQueued(ITileLayer tileLayer)
        {
            var tileCoord = new TileCoordinate(tileLayer, 0, 0);
            // Can still return null when no tile is queued.
            if (!tileLayer.Tiles[0, 0].Queued) tileCoord = tileCoord.NextQueued;
            return tileCoord;
        }

        private TileCoordinate GetNextQueued(TileCoordinate tileCoord)
        {
            // Returns null when no queued tile follows. Recursion depth can reach the tile count
            // when long runs are unqueued.
            if (tileCoord.IsLastTile) return null;

            var nextCoord = tileCoord.Next;
            // Tiles is indexed column first, the reverse of the constructor's order.
            if (!parent.Tiles[nextCoord.Column, nextCoord.Row].Queued)
                nextCoord = GetNextQueued(nextCoord);

            return nextCoord;
        }
    }
}
