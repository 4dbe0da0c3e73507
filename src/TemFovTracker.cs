using System;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
   /// <summary>
   /// Internal class tracks the whole field of view (e.g. on the microscope camera).
   /// This means the size/dimension, the position, and the orientation of the field.
   /// This class code on corresponds with MAPS' FOV class, which is used in the Preview
   /// window and the sample map.
   /// </summary>
   internal class TemFovTracker
   {
      /// <summary>
      /// The object wrapping the microscope stage, position and orientation
      /// </summary>
      private ITemStage Stage { get; set; }

      /// <summary>
      /// The object wrapping the microscope's view size/dimension
      /// </summary>
      private ITemAcquisition Acquisition { get; set; }

      /// <summary>
      /// FOV tracking member
      /// </summary>
      FovRectangle fovRectangle = new FovRectangle();

      /// <summary>
      /// The last raw optical orientation.  It's precached for realtime actions responding to changes
      /// in the mechanical alignment during scanning.
      /// </summary>
      private Angle lastOrientationFromOptics = new Angle();

      /// <summary>
      /// Subscribes to stage and acquisition events. There is no unsubscribe, so the tracker lives
      /// as long as those sources.
      /// </summary>
      public TemFovTracker(ITemStage stage, ITemAcquisition acquisition)
      {
         this.Stage = stage;
         this.Acquisition = acquisition;

         // This is set before the FOV initialization so that the initial orientation already
         // includes the stage correction.
         UseFovOrientationCorrectionByStage = true;

         // Initialize the estimation of the FOV from the microscope
         InitFovFromMicroscope();

         // On stage position changed, update FOV position
         Stage.CurrentStagePositionChanged += new EventHandler<StagePositionChangedEventArgs>(Stage_CurrentStagePositionChanged);

         // On Microscope's position/orientation changes, update FOV dimensions/position
         Acquisition.CurrentMagnificationChanged += new EventHandler(Acquisition_CurrentMagnificationChanged);
         // A camera change and a magnification change both reread the size and orientation, but
         // not the position.
         Acquisition.CurrentCameraChanged += new EventHandler(Acquisition_CurrentCameraChanged);
      }

      /// <summary>
      /// Raised when dimensions changed
      /// </summary>
      public event EventHandler<FieldSizeEventArgs> SizeChanged = delegate { };

      /// <summary>
      /// Raised when orientation changed
      /// </summary>
      public event EventHandler<OrientationEventArgs> OrientationChanged = delegate { };

      /// <summary>
      /// Raised when position changed
      /// </summary>
      public event EventHandler<PositionEventArgs> PositionChanged = delegate { };

      /// <summary>
      /// When set true, correction of orientation angle according to the last stage position
      /// will be used.
      /// </summary>
      public bool UseFovOrientationCorrectionByStage { get; set; }

      /// <summary>
      /// Copy of the current FOV.  Accuracy return depends on UseFovOrientationCorrectionByStatge
      /// being specified as True.
      /// </summary>
      public FovRectangle CurrentFov
      {
         get { return fovRectangle; }
      }

      /// <summary>
      /// Refreshes (asks the microscope) for the current FOV parameters.
      /// Normally, FOV dimension and position are calculated logically everytime the microscope's
      /// position and orientation changes. But FOV dimension changes are not reported automatically.
      /// In order to update the dimension, refresh must be called explicitly.
      /// </summary>
      public void RefreshFov()
      {
         // Initialize the FOV from the microscope
         InitFovFromMicroscope();

         // Trigger FOV changed events
         OnSizeChanged();
         // Events are raised in the order size, orientation, position.
         OnOrientationChanged();
         OnPositionChanged();
      }

      protected void OnSizeChanged()
      {
         SizeChanged(this, new FieldSizeEventArgs(fovRectangle.Width, fovRectangle.Height));
      }

      protected void OnOrientationChanged()
      {
         OrientationChanged(this, new OrientationEventArgs(fovRectangle.RotationAngle));
      }

      protected void OnPositionChanged()
      {
         PositionChanged(this, new PositionEventArgs(new Position(fovRectangle.X, fovRectangle.Y)));
      }

      /// <summary>
      /// Event handler that occurs when the stage position is changed
      /// </summary>
      private void Stage_CurrentStagePositionChanged(object sender, StagePositionChangedEventArgs e)
      {
         // Update position
         fovRectangle.X = e.NewPosition.X ?? Length.Empty;
         // A missing coordinate becomes Length.Empty instead of keeping the old value.
         fovRectangle.Y = e.NewPosition.Y ?? Length.Empty;

         OnPositionChanged();

         if (UseFovOrientationCorrectionByStage)
         {
            // Update orientation
            Position positionUpdated = new Position(fovRectangle.X, fovRectangle.Y);
            // Only the stage correction is recomputed. The optical part comes from the cached
            // value, so the microscope optics are not queried here.
            ReadOrientationFromMicroscopeAfterPositionUpdate(positionUpdated);
            // The position event fires before the orientation is updated, so position listeners
            // see the old angle.
            OnOrientationChanged();
         }
      }

      private void Acquisition_CurrentMagnificationChanged(object sender, EventArgs e)
      {
         HandleCameraOrOpticsChange();
      }

      private void Acquisition_CurrentCameraChanged(object sender, EventArgs e)
      {
         HandleCameraOrOpticsChange();
      }

      /// <summary>
      /// Event handler that occurs when either the camera or the optics/magnification is changed
      /// </summary>
      private void HandleCameraOrOpticsChange()
      {
         ICameraDetector currentCamera = Acquisition.CurrentCamera;
         ReadFieldSizeFromMicroscope(currentCamera);
         ReadOrientationFromMicroscope(currentCamera);

         // Trigger FOV changed events
         OnSizeChanged();
         OnOrientationChanged();
      }

      /// <summary>
      /// Initializes the FOV tracking structure by asking the microscope for the current FOV data
      /// </summary>
      private void InitFovFromMicroscope()
      {
         ICameraDetector currentCamera = Acquisition.CurrentCamera;
         
         // Init dimensions
         ReadFieldSizeFromMicroscope(currentCamera);

         // Init orientation
         ReadOrientationFromMicroscope(currentCamera);

         // Init position
         ReadPositionFromMicroscope();
      }

      private void ReadOrientationFromMicroscope(ICameraDetector camera)
      {
         // Update view
         Angle rotationAngle = Acquisition.GetViewOrientation(camera);

         fovRectangle.RotationAngle = rotationAngle;

         if (UseFovOrientationCorrectionByStage)
         {
            // Consider stage dependent angle correction
            Angle newCorrectionAngle = Stage.GetFovCorrection();
            // The stage correction is added on top of the optical angle. The cache below keeps
            // only the optical part.
            fovRectangle.RotationAngle += newCorrectionAngle;
         }

         // The optical angle is cached without the stage correction, so later position updates can
         // add a fresh correction without counting it twice.
         lastOrientationFromOptics = rotationAngle;
      }

      private void ReadOrientationFromMicroscopeAfterPositionUpdate(Position updatedPosition)
      {
         Angle mechanicalCorrection = Stage.GetFovCorrectionAt(updatedPosition);

         // Eases accounting for changes due to mechanical alignment while keeping "rotationAngleFromOptics" fixed.
         fovRectangle.RotationAngle = lastOrientationFromOptics + mechanicalCorrection;
      }

      private void ReadFieldSizeFromMicroscope(ICameraDetector camera)
      {
         // Update view 
         FieldSize fieldSize = Acquisition.GetViewSize(camera);
         fovRectangle.Width = fieldSize.Width;
         fovRectangle.Height = fieldSize.Height;
      }

      private void ReadPositionFromMicroscope()
      {
         Position currentPosition = Stage.CurrentStagePosition;
         // A null coordinate maps to Length.Empty.
         fovRectangle.X = currentPosition.X ?? Length.Empty;
         fovRectangle.Y = currentPosition.Y ?? Length.Empty;
      }
   }
}
