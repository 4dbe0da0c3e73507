/*
 * Immutable description of a four-armed cross, each arm a start and end point. Equality covers all
 * eight points and the line width, so assigning an equal cross does not replace the current one.
 */
using System;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;
public sealed class CrossData : IEquatable<CrossData>
{
  public CrossData(Tuple<Point, Point> line1,
                   Tuple<Point, Point> line2,
                   Tuple<Point, Point> line3,
                   Tuple<Point, Point> line4,
                   double lineWidth)
  {
    Line1 = line1;
    Line2 = line2;
    Line3 = line3;
    Line4 = line4;
    LineWidth = lineWidth;
  }

  /// <summary>
  /// Left Line
  /// </summary>
  public Tuple<Point, Point> Line1 { get; }

  /// <summary>
  /// Right Line
  /// </summary>
  public Tuple<Point, Point> Line2 { get; }

  /// <summary>
  /// Top Line
  /// </summary>
  public Tuple<Point, Point> Line3 { get; }

  /// <summary>
  /// Bottom Line
  /// </summary>
  public Tuple<Point, Point> Line4 { get; }

  /// <summary>
  /// Part of equality, so the same geometry drawn with a different width counts as a different
  /// cross.
  /// </summary>
  public double LineWidth { get; }

  public override bool Equals(object obj)
  {
    return obj is CrossData w && this.Equals( w );
  }

  public bool Equals( CrossData other )
  {
    if( other is null )
    {
      return false;
    }

    if( ReferenceEquals( this, other ) )
    {
      return true;
    }

    // Compares point by point rather than comparing the tuples themselves. Coordinates and width
    // must match exactly.
    return other.Line1.Item1 == this.Line1.Item1
           && other.Line1.Item2 == this.Line1.Item2
           && other.Line2.Item1 == this.Line2.Item1
           && other.Line2.Item2 == this.Line2.Item2
           && other.Line3.Item1 == this.Line3.Item1
           && other.Line3.Item2 == this.Line3.Item2
           && other.Line4.Item1 == this.Line4.Item1
           && other.Line4.Item2 == this.Line4.Item2
           && other.LineWidth == this.LineWidth;
  }

  public override int GetHashCode()
  {
    // Combines the same nine values that Equals compares, so equal crosses hash alike.
    return HashCode.Of(this.Line1.Item1)
                      .And(this.Line1.Item2)
                      .And(this.Line2.Item1)
                      .And(this.Line2.Item2)
                      .And(this.Line3.Item1)
                      .And(this.Line3.Item2)
                      .And(this.Line4.Item1)
                      .And(this.Line4.Item2)
                      .And(this.LineWidth);
  }

  public static bool operator ==( CrossData a, CrossData b )
  {
    // Two nulls are equal; a null never equals a cross.
    if( a is null || b is null )
      return a is null && b is null;

    return a.Equals( b );
  }

  public static bool operator !=( CrossData a, CrossData b )
  {
    return !(a == b);
  }
}
