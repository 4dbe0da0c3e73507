/*
 * Builds named integer points for drawing cross-correlation overlays on the right image. These are
 * a circle for the primary shift and, when its confidence is positive, one for the secondary
 * shift; a cross at the first circle; and a six-point arrow for an objective-focus calibration.
 * Vectors are in left-image pixels, so they are divided by the left-to-right width ratio and moved
 * from a centre origin to image coordinates. Missing images give an empty result, and missing or
 * wrongly typed custom data entries are skipped.
 */
using System.Collections.Generic;
using System.Windows;
using Rendario.Applications.Calibrations.BusinessLogic.Tasks;
using Rendario.Applications.Common.Tasks;
using Rendario.SharedObjects;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
	/// <summary>
	/// Provides the cross correlation graphics data.
	/// </summary>
	public class CrossCorrelationHelper : ICrossCorrelationHelper
	{
		/// <summary>
		/// Gets the cross correlation data using <paramref name="graphicCustomData"/>.
		/// </summary>
		/// <param name="graphicCustomData">Data holding cross correlation graphic customer data.</param>
		/// <param name="leftImage">The acquired indexed as zero.</param>
		/// <param name="rightImage">The acquired indexed as one.</param>
		public IDictionary<string, Point> GetCorrelationData(Dictionary<string, object> graphicCustomData,
			MicroscopeImage leftImage,
			MicroscopeImage rightImage)
		{
			var graphics = new Dictionary<string, Point>();

			// With either image null, even the ShowCross entry is left out.
			if (leftImage is null || rightImage is null)
			{
				return graphics;
			}

			double binningCcImage = GetBinningCcImage(leftImage, rightImage);
			int imageWidth = rightImage.RawImage.Size.Width;
			int imageHeight = rightImage.RawImage.Size.Height;

			AddShiftResults(graphics, graphicCustomData, binningCcImage, imageWidth, imageHeight);
			AddCalibrationResults(graphics, graphicCustomData, binningCcImage, imageWidth, imageHeight);

			// Added with a (0,0) point whenever both images exist, even if no shift or arrow was
			// found.
			graphics.Add("ShowCross", default);

			return graphics;
		}

		private static void AddShiftResults(Dictionary<string, Point> graphics, Dictionary<string, object> graphicCustomData, double binningCcImage, double imageWidth, double imageHeight)
		{
			if (graphicCustomData?.ContainsKey("ShiftResults") != true)
			{
				return;
			}

			if (!(graphicCustomData["ShiftResults"] is MeasureShiftResults shiftResults))
			{
				return;
			}

			AddDetectedShift(graphics, shiftResults.PixelShiftVector, binningCcImage, imageWidth, imageHeight,
				"PrimaryCircle");

			// A confidence of zero or below leaves out the secondary circle.
			if (shiftResults.SecondaryShiftVectorConfidence > 0.0)
			{
				AddDetectedShift(graphics, shiftResults.SecondaryPixelShiftVector, binningCcImage,
					imageWidth, imageHeight, "SecondaryCircle");
			}
		}

		private static void AddCalibrationResults(Dictionary<string, Point> graphics, Dictionary<string, object> graphicCustomData, double binningCcImage, double imageWidth, double imageHeight)
		{
			if (graphicCustomData?.ContainsKey("CalibrationArrow") != true)
			{
				return;
			}

			AutofocusCalibrationTask.CalibrationArrow calibrationArrow;

			if (graphicCustomData["CalibrationArrow"] is AutofocusCalibrationTask.CalibrationArrow arrow)
			{
				calibrationArrow = arrow;
			}
			else
			{
				return;
			}

			if (calibrationArrow.MeasurementType ==
			    AutofocusCalibrationTask.ShiftMeasurementType.ObjFocus)
			{
				AddCalibrationArrow(graphics, calibrationArrow.Base, calibrationArrow.Offset, binningCcImage, imageWidth, imageHeight);
			}
		}

		private static void AddCalibrationArrow(IDictionary<string, Point> graphics, Rendario.Drawing.PointD center, Rendario.Drawing.PointD vec, double binningCcImage, double imageWidth, double imageHeight)
		{
			// Example: center.X 100, binning 4 and width 512 give 25 + 256 + 0.5 = 281.5, which
			// the Point cast below truncates to 281.
			double startX = center.X / binningCcImage + imageWidth / 2.0 + 0.5;
			double startY = center.Y / binningCcImage + imageHeight / 2.0 + 0.5;

			double deltaX = vec.X / binningCcImage;
			double deltaY = vec.Y / binningCcImage;

			double endX = startX + deltaX;
			double endY = startY + deltaY;

			// The head base lies at 90% of the shaft, and the two head lines run from the tip to
			// points offset perpendicular to it by 10% of the shaft. For example, a delta of (40,
			// 0) gives head ends at arrowY + 4 and arrowY - 4.
			double arrowX = startX + 0.9 * deltaX;
			double arrowY = startY + 0.9 * deltaY;

			graphics.Add("StartArrowLine", new Point((int)startX, (int)startY));
			graphics.Add("EndArrowLine", new Point((int)endX, (int)endY));
			graphics.Add("StartArrowHead1", new Point((int)endX, (int)endY));
			graphics.Add("EndArrowHead1", new Point((int)(arrowX - 0.1 * deltaY), (int)(arrowY + 0.1 * deltaX)));
			graphics.Add("StartArrowHead2", new Point((int)endX, (int)endY));
			graphics.Add("EndArrowHead2", new Point((int)(arrowX + 0.1 * deltaY), (int)(arrowY - 0.1 * deltaX)));
		}

		private static void AddDetectedShift(Dictionary<string, Point> graphics, Rendario.Drawing.PointD shift, double binningCcImage,
			double imageWidth, double imageHeight, string circleId)
		{
			Point p = AdaptPoint(shift, binningCcImage, imageWidth, imageHeight);
			graphics.Add(circleId, p);

			// The primary shift is always added before the secondary one, so the cross sits on the
			// primary circle.
			if (!graphics.ContainsKey("CrossCenter"))
			{
				graphics.Add("CrossCenter", p);
			}
		}

		private static Point AdaptPoint(Rendario.Drawing.PointD p, double binningCcImage, double imageWidth, double imageHeight)
		{
			// Unlike the arrow, the scaled shift is rounded to an integer first, then half the
			// size plus 1.0 is added and the sum is truncated. Example: X 42 with binning 4 gives
			// 10.5, which rounds to even as 10, so the result is 10 + 256 + 1 = 267.
			return new Point(
				(int)((int)System.Math.Round(p.X / binningCcImage) + imageWidth / 2.0 + 0.5 + 0.5),
				(int)((int)System.Math.Round(p.Y / binningCcImage) + imageHeight / 2.0 + 0.5 + 0.5));
		}

		private static double GetBinningCcImage(MicroscopeImage leftImage, MicroscopeImage rightImage)
		{
			// 1.0 forces floating division; with integers, 1000 / 512 would give 1 instead of
			// about 1.95. Only widths are compared, so the same factor is applied to both axes.
			return 1.0 * leftImage.RawImage.Size.Width / rightImage.RawImage.Size.Width;
		}
	}
}
