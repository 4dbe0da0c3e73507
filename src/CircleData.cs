/*
 * Immutable description of a drawn circle with value equality over center, diameter and line
 * width, so property setters can skip an update when the new circle equals the current one.
 */
using System;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;
public sealed class CircleData : IEquatable<CircleData>
{
  public CircleData(double diameter, Point center, double lineWidth)
  {
    Diameter = diameter;
    Center = center;
    LineWidth = lineWidth;
  }

  public double Diameter { get; }

  public Point Center { get; }

  public double LineWidth { get; }

  public bool Equals(CircleData other)
  {
    if (other is null)
    {
      return false;
    }

    if (ReferenceEquals(this, other))
    {
      return true;
    }

    // Doubles are compared exactly, so diameters of 40.0 and 40.0000001 make different circles.
    return other.Center == this.Center
           && other.Diameter == this.Diameter
           && other.LineWidth == this.LineWidth;
  }

  public override bool Equals( object obj )
  {
    return obj is CircleData w && this.Equals( w );
  }

  public override int GetHashCode()
  {
    return HashCode.Of(this.Center)
                   .And(this.Diameter)
                   .And(this.LineWidth);
  }

  public static bool operator ==( CircleData a, CircleData b )
  {
    // Two nulls are equal; a null and a non-null circle never are.
    if( a is null || b is null )
      return a is null && b is null;

    return a.Equals( b );
  }

  public static bool operator !=( CircleData a, CircleData b )
  {
    return !(a == b);
  }
}
