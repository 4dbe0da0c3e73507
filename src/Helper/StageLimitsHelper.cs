using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
	/// <summary>
	/// Stage limits helper
	/// </summary>
	internal class StageLimitsHelper
	{
		/// <summary>
		/// Finds limits to search minimum and limits to search maximum based in stage limits.
		/// In some cases StageManager is returning as minimum some value greater than maximum value.
		/// </summary>
		/// <param name="positionLimits">Position limits to look</param>
		/// <param name="xMin">limits to search X minimum</param>
		/// <param name="xMax">limits to search X maximum</param>
		/// <param name="yMin">limits to search Y minimum</param>
		/// <param name="yMax">limits to search Y maximum</param>
		public void FindLimitsMinMax(Limits<Position> positionLimits, out Length xMin, out Length xMax, out Length yMin, out Length yMax)
		{
			// All four coordinates must be set; each missing one is named in the message.
			if (!positionLimits.Min.X.HasValue || !positionLimits.Min.Y.HasValue || !positionLimits.Max.X.HasValue || !positionLimits.Max.Y.HasValue)
			{
				string message = String.Format(Resources.StageLimitsHelper_FindLimitsMinMax_LimitsHasUnsetNullableValues,
					positionLimits.Min.X.HasValue ? Resources.StageLimitsHelper_FindLimitsMinMax_Set : Resources.StageLimitsHelper_FindLimitsMinMax_NotSet,
					positionLimits.Min.Y.HasValue ? Resources.StageLimitsHelper_FindLimitsMinMax_Set : Resources.StageLimitsHelper_FindLimitsMinMax_NotSet,
					positionLimits.Max.X.HasValue ? Resources.StageLimitsHelper_FindLimitsMinMax_Set : Resources.StageLimitsHelper_FindLimitsMinMax_NotSet,
					positionLimits.Max.Y.HasValue ? Resources.StageLimitsHelper_FindLimitsMinMax_Set : Resources.StageLimitsHelper_FindLimitsMinMax_NotSet);
				throw new NullReferenceException(message);
			}

			// Min and max are ordered per axis because the incoming minimum can exceed the
			// maximum; for example min X 5 and max X 2 give xMin 2 and xMax 5.
			xMin = FindLimitsMin(positionLimits.Min.X.Value, positionLimits.Max.X.Value);
			yMin = FindLimitsMin(positionLimits.Min.Y.Value, positionLimits.Max.Y.Value);

			xMax = FindLimitsMax(positionLimits.Max.X.Value, positionLimits.Min.X.Value);
			yMax = FindLimitsMax(positionLimits.Max.Y.Value, positionLimits.Min.Y.Value);
		}

		private Length FindLimitsMin(Length first, Length second)
		{
			if (first <= second) return first;

			return second;
		}

		private Length FindLimitsMax(Length first, Length second)
		{
			if (first > second) return first;

			return second;
		}
	}
}
