/*
 * Places grid tiles on a tile layer turned by its scan rotation: it takes the unrotated position
 * from SimpleTilePositionCalculator, rotates it about the layer origin and returns it as a stage
 * position. A missing origin coordinate counts as 0.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
	public class RotatedTilePositionCalculator : ITilePositionCalculator
	{
		public ITileLayer TileLayer { get; set; }
		public Angle Orientation => TileLayer.ScanRotation.ToBaseType();

		public RotatedTilePositionCalculator(ITileLayer tileLayer)
		{
			TileLayer = tileLayer;
		}

		public Position CalcTilePosition(int tileIndexX, int tileIndexY)
		{
			var orientation = Orientation.Radians;
			var stageOrigin = new PointD(TileLayer.Origin.X.HasValue ? TileLayer.Origin.X.Value.Meters : 0, TileLayer.Origin.Y.HasValue ?TileLayer.Origin.Y.Value.Meters : 0 );
			// Subtracting the origin first makes the rotation pivot on the layer origin instead of
			// the stage zero point.
			var unrotatedTilePos = CalcUnrotatedTilePos(tileIndexX, tileIndexY) - stageOrigin;
			var rotatedTilePos = RotatedAroundOrigin(orientation, unrotatedTilePos) + stageOrigin;
			return new Position(Length.FromMeters(rotatedTilePos.X), Length.FromMeters(rotatedTilePos.Y));
		}

		private PointD CalcUnrotatedTilePos(int tileIndexX, int tileIndexY)
		{
			// Built anew for each call, so it follows the current TileLayer.
			var calcTilePos = new SimpleTilePositionCalculator(TileLayer);
			Position position = calcTilePos.CalcTilePosition(tileIndexX, tileIndexY);
			return new PointD(position.X.HasValue ? position.X.Value.Meters : 0, position.Y.HasValue ? position.Y.Value.Meters : 0);
		}

		private PointD RotatedAroundOrigin(Double angle, PointD point)
		{
			// Counterclockwise rotation; e.g. 90 degrees turns (1, 0) into (0, 1).
			return new PointD(Math.Cos(angle) * point.X - Math.Sin(angle) * point.Y,
				Math.Sin(angle) * point.X + Math.Cos(angle) * point.Y);
		}
	}
}
