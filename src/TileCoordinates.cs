/*
 * Identifies one tile of a tile layer by zero-based row and column, checked against the layer's
 * size when constructed. Walks the layer in row-major order: Next moves along a row and wraps to
 * the next one, while GetFirstQueued and NextQueued skip tiles whose Queued flag is false. Both
 * return null when no queued tile remains.
 */
using System;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class TileCoordinates
    {
        private readonly ITileLayer parent;

        /// <summary>
        /// Gets the row coordinate.
        /// </summary>
        /// <value>
        /// The row.
        /// </value>
        public uint Row { get; }

        /// <summary>
        /// Gets the column coordinate.
        /// </summary>
        /// <value>
        /// The column.
        /// </value>
        public uint Column { get; }

        /// <summary>
        /// Shows 1-based numbers, column first: row 2, column 0 gives "[1,3]".
        /// </summary>
        public string ToDisplayString() => $"[{Column + 1},{Row + 1}]";

        public TileCoordinates(ITileLayer parentTileLayer, uint row, uint column)
        {
            // Size is checked first, so a layer with zero rows or columns raises
            // NotSupportedException rather than the range ArgumentException.
            ThrowIfTileLayerSizeIncorrect(parentTileLayer);
            ThrowIfCoordOutOfRange(parentTileLayer, row, column);

            parent = parentTileLayer;
            Row = row;
            Column = column;
        }

        private static void ThrowIfCoordOutOfRange(ITileLayer tileLayer, uint row, uint column)
        {
            if (row >= tileLayer.Rows || column >= tileLayer.Columns)
            {
                throw new ArgumentException(string.Format(Resources.TileCoordinate_ThrowIfCoordOutOfRange_RowColumnCoordinatesAreOutsideLayersBoundaries, row, column, tileLayer.Rows, tileLayer.Columns));
            }
        }

        private static void ThrowIfTileLayerSizeIncorrect(ITileLayer tileLayer)
        {
            if (tileLayer.Rows == 0 || tileLayer.Columns == 0)
            {
                throw new NotSupportedException(Resources.TileCoordinate_ThrowIfTileLayerSizeIncorrect_TileLayersOfZeroRowsOrColumnsAreNotSupported);
            }
        }

        /// <summary>
        /// Value indicating whether this tile is the last in a tile layer or not.
        /// </summary>
        public bool IsLastTile => IsLastRow && IsLastColumn;

        public bool IsLastRow => Row == parent.Rows - 1;

        public bool IsLastColumn => Column == parent.Columns - 1;

        public TileCoordinates Next
        {
            get
            {
                if (IsLastTile)
                {
                    return default;
                }

                // In a layer of 2 rows and 3 columns, row 0 column 2 is followed by row 1 column
                // 0.
                var nextCol = IsLastColumn ? 0 : Column + 1;
                var nextRow = IsLastColumn ? Row + 1 : Row;

                return new TileCoordinates(parent, nextRow, nextCol);
            }
        }

        public TileCoordinates NextQueued => GetNextQueued(this);

        public static TileCoordinates GetFirstQueued(ITileLayer tileLayer)
        {
            var c = new TileCoordinates(tileLayer, 0, 0);

            // Tile (0,0) is returned as is when queued; otherwise the search moves on, and a layer
            // with no queued tile yields null.
            if (!tileLayer.Tiles[0, 0].Queued)
            {
                c = c.NextQueued;
            }

            return c;
        }

        private TileCoordinates GetNextQueued(TileCoordinates tileCoord)
        {
            if (tileCoord.IsLastTile)
            {
                return null;
            }

            TileCoordinates probe = tileCoord.Next;

            // Tiles is indexed column first. Each unqueued tile adds one recursive call, until a
            // queued tile is found or the last tile returns null.
            if (!parent.Tiles[(int)probe.Column, (int)probe.Row].Queued)
            {
                probe = GetNextQueued(probe);
            }

            return probe;
        }
    }
}
