/*
 * Lays tiles on a regular grid centered on the layer origin, without rotation: columns step along
 * +X and rows along -Y. Spacing and offset are recomputed from TileLayer on each call, in the
 * order CalcTilePosition runs them.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
	///<summary>
	/// this position calculator will generate a tile position that may be out bound of stage move range
	/// </summary>

	public class SimpleTilePositionCalculator : ITilePositionCalculator
	{
		public ITileLayer TileLayer { get; set; }
		PointD tileSpacing;
		PointD offset;

		public SimpleTilePositionCalculator(ITileLayer tileLayer)
		{
			TileLayer = tileLayer;
		}

		public Position CalcTilePosition(int tileIndexX, int tileIndexY)
		{
			CalcTilingOffset();
			// Must run before CalcTilePosWithoutOffset, which reads tileSpacing.
			CalcTileSpacing();
			var unrotatedTilePos = CalcTilePosWithoutOffset(tileIndexX, tileIndexY);
			var rotatedTilePos = unrotatedTilePos + offset;
			return new Position(Length.FromMeters(rotatedTilePos.X), Length.FromMeters(rotatedTilePos.Y));
		}

		private void CalcTilingOffset()
		{
			var offsetX = TileLayer.Origin.X.HasValue? TileLayer.Origin.X.Value.Meters: 0;
			var offsetY = TileLayer.Origin.Y.HasValue ? TileLayer.Origin.Y.Value.Meters : 0;
			offset = new PointD(offsetX, offsetY);
		}

		private void CalcTileSpacing()
		{
			// Step is the tile size minus the overlap: 20% overlap on a 10 µm tile gives 8 µm.
			var tileSpacingX = (1 - TileLayer.HorizontalOverlap) * TileLayer.TileHfw.Meters;
			var tileSpacingY = (1 - TileLayer.VerticalOverlap) * TileLayer.TileVfw.Meters;
			tileSpacing = new PointD(tileSpacingX, tileSpacingY);
		}

		private PointD CalcTilePosWithoutOffset(int tileIndexX, int tileIndexY)
		{
			var tileOrigin = CalcTileOriginFromTopLeft();
			var unrotatedTilePosX = tileIndexX * tileSpacing.X;
			var unrotatedTilePosY = -tileIndexY * tileSpacing.Y;
			return new PointD(unrotatedTilePosX - tileOrigin.X, unrotatedTilePosY - tileOrigin.Y);
		}

		private PointD CalcTileOriginFromTopLeft()
		{
			// Half the grid span, so the grid's middle lands on the origin: 3 columns with an 8 µm
			// step give 8 µm, placing columns 0, 1, 2 at -8, 0 and +8 µm; with 3 rows, row 0 lands
			// at +8 µm.
			double x = (TileLayer.Columns - 1) * tileSpacing.X / 2.0;
			double y = -(TileLayer.Rows - 1) * tileSpacing.Y / 2.0;
			return new PointD(x, y);
		}
	}
}
