/*
 * Holds the overlay graphics drawn over a cross-correlation image and rebuilds them from a
 * dictionary of named points. Assigning ImageGraphicData raises PropertyChanged and then acts on
 * the keys present. A "NewGraphicData" key clears everything; six arrow keys add a calibration
 * arrow; "PrimaryCircle" and "SecondaryCircle" place circles; and "ShowCross" draws a centered
 * cross when an image is set. The graphic objects are replaced inside dispatcherService.Invoke, so
 * their change notifications are raised from that call. Reset and Dispose both go through the same
 * clearing step.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

using Rendario.SharedObjects;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;

public class CrossCorrelationImageDataModel : ICrossCorrelationImageDataModel
{
  private readonly IDispatcherService dispatcherService;

  private MicroscopeImage microscopeImage;
  private bool isDisposed;

  /// <summary>
  /// Arrows accumulate across updates; only the clearing step empties this collection.
  /// </summary>
  public ObservableCollection<ArrowData> CalibrationArrowDataCollection { get; } = new();

  public double LineWidth { get; } = 1.0;
 
  public double CircleDiameter { get; } = 40.0;

  /// <summary>
  /// Keys are the fixed names read in OnImageGraphicDataChanged; any other key is ignored.
  /// </summary>
  private IDictionary<string, Point> imageGraphicData;

  private CrossData crossData;

  private CircleData primaryCircle;

  private CircleData secondaryCircle;

  public CrossCorrelationImageDataModel(IDispatcherService dispatcherService)
  {
    this.dispatcherService = dispatcherService;
  }

  public IDictionary<string, Point> ImageGraphicData
  {
    get
    {
      return this.imageGraphicData;
    }
    set
    {
      // Compares by reference. Assigning a new dictionary with identical content reprocesses it,
      // while reassigning the same instance after changing it does nothing.
      if (this.imageGraphicData == value)
      {
        return;
      }

      this.imageGraphicData = value;

      this.OnPropertyChanged();
      this.OnImageGraphicDataChanged();
    }
  }

  public CircleData PrimaryCircle
  {
    get => this.primaryCircle;
    protected set
    {
      // Uses CircleData's value equality, so a new but equal circle raises no notification.
      if (this.primaryCircle == value)
      {
        return;
      }

      this.primaryCircle = value;

      this.OnPropertyChanged();
    }
  }

  public CircleData SecondaryCircle
  {
    get => this.secondaryCircle;
    protected set
    {
      if (this.secondaryCircle == value)
      {
        return;
      }

      this.secondaryCircle = value;

      this.OnPropertyChanged();
    }
  }

  public CrossData CrossData
  {
    get
    {
      return this.crossData;
    }
    protected set
    {
      // Uses CrossData's value equality, so recomputing the same cross for an unchanged image
      // raises no notification.
      if (this.crossData == value)
      {
        return;
      }

      this.crossData = value;

      this.OnPropertyChanged();
    }
  }

  public MicroscopeImage MicroscopeImage
  {
    get => this.microscopeImage;
    set
    {
      // Unlike the other setters, this one notifies even when the same image is assigned again.
      this.microscopeImage = value;

      this.OnPropertyChanged();
    }
  }

  #region Private Methods

  public void Reset()
  {
    this.ClearGraphicsCollections();
    // Relies on the "NewGraphicData" key: the handler clears the graphics again and stops, leaving
    // a non-empty placeholder dictionary in place.
    this.ImageGraphicData = new Dictionary<string, Point>() {{"NewGraphicData", new Point(0.0, 0.0)}};
  }

  private void ClearGraphicsCollections()
  {
    this.dispatcherService.Invoke(() =>
    {
      this.CalibrationArrowDataCollection?.Clear();
      this.PrimaryCircle = null;
      this.SecondaryCircle = null;
      this.CrossData = null;
    });
  }

  private void SetCross()
  {
    // For a 1025 by 768 image the center is (513, 384), because 512.5 rounds away from zero. Each
    // arm then runs from 75 to 5 units off center, leaving a 10-unit gap in the middle.
    var w = microscopeImage.Size.Width;
    var h = microscopeImage.Size.Height;

    var center = new Point(Math.Round(w / 2.0, MidpointRounding.AwayFromZero),
      Math.Round(h / 2.0, MidpointRounding.AwayFromZero));

    var pointLeft = new Point(center.X - 75, center.Y);
    var pointRight = new Point(center.X + 75, center.Y);
    var pointTop = new Point(center.X, center.Y - 75);
    var pointBottom = new Point(center.X, center.Y + 75);

    this.dispatcherService?.Invoke(
      () =>
      {
        this.CrossData = new CrossData(new Tuple<Point, Point>(pointLeft, new Point(center.X - 5, center.Y)),
          new Tuple<Point, Point>(pointRight, new Point(center.X + 5, center.Y)),
          new Tuple<Point, Point>(pointTop, new Point(center.X, center.Y - 5)),
          new Tuple<Point, Point>(pointBottom, new Point(center.X, center.Y + 5)), LineWidth);
      });
  }

  private void SetPrimaryCircle()
  {
    // The point is read before dispatching. Placing a primary circle also removes any secondary
    // circle.
    var center = ImageGraphicData["PrimaryCircle"];
    this.dispatcherService?.Invoke(() =>
    {
      PrimaryCircle = new CircleData(CircleDiameter, center, LineWidth);
      SecondaryCircle = null;
    });
  }

  private void SetSecondaryCircle()
  {
    var center = ImageGraphicData["SecondaryCircle"];
    this.dispatcherService?.Invoke(() => { SecondaryCircle = new CircleData(CircleDiameter, center, LineWidth); });
  }

  private void AddCalibrationArrow(double lineWidth)
  {
    this.dispatcherService?.Invoke(() =>
    {
      // Here the six points are read inside the dispatched call. The arrow is added only if it
      // compares unequal to every arrow already held.
      var arrowData = new ArrowData(ImageGraphicData["StartArrowLine"],
        ImageGraphicData["EndArrowLine"],
        ImageGraphicData["StartArrowHead1"],
        ImageGraphicData["EndArrowHead1"],
        ImageGraphicData["StartArrowHead2"],
        ImageGraphicData["EndArrowHead2"],
        lineWidth);
      if (CalibrationArrowDataCollection.All(p => p != arrowData))
      {
        CalibrationArrowDataCollection.Add(arrowData);
      }
    });
  }

  #endregion Private Methods

  private void OnImageGraphicDataChanged()
  {
    // A null or empty dictionary changes nothing.
    if (ImageGraphicData == null || ImageGraphicData.Count == 0)
      return;
    if (ImageGraphicData.ContainsKey("NewGraphicData"))
    {
      this.ClearGraphicsCollections();
      return;
    }

    if (ImageGraphicData.ContainsKey("StartArrowLine") && ImageGraphicData.ContainsKey("EndArrowLine")
                                                       && ImageGraphicData.ContainsKey("StartArrowHead1")
                                                       && ImageGraphicData.ContainsKey("EndArrowHead1")
                                                       && ImageGraphicData.ContainsKey("StartArrowHead2")
                                                       && ImageGraphicData.ContainsKey("EndArrowHead2"))
    {
      this.AddCalibrationArrow(1);
    }

    // Primary is handled before secondary, so a dictionary carrying both keys ends with both
    // circles shown rather than the secondary being cleared.
    if (ImageGraphicData.ContainsKey("PrimaryCircle"))
    {
      this.SetPrimaryCircle();
    }

    if (ImageGraphicData.ContainsKey("SecondaryCircle"))
    {
      SetSecondaryCircle();
    }

    // Without an image there is no size to center on, so the key is ignored.
    if (ImageGraphicData.ContainsKey("ShowCross")
        && this.microscopeImage != null)
    {
      this.SetCross();
    }
  }

  #region INotifyPropertyChanged

  public event PropertyChangedEventHandler PropertyChanged;

  protected virtual void OnPropertyChanged( [CallerMemberName] string propertyName = null )
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }

  #endregion INotifyPropertyChanged

  #region IDisposable Implementation

  public void Dispose()
  {
    this.Dispose( true );
    GC.SuppressFinalize( this );
  }

  protected virtual void Dispose( bool disposing )
  {
    // Repeated calls clear the graphics only once.
    if( this.isDisposed == false )
    {
      if( disposing )
      {
        this.ClearGraphicsCollections();
      }


      this.isDisposed = true;
    }
  }

  #endregion IDisposable Implementation
}
