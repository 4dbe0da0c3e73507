using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
    /// <summary>
    /// Interface that declares the TEM stage services.
    /// </summary>
    public interface ITemStage
    {
        /// <summary>
        /// Event raised whenever the stage movement completes, either success or failure.
        /// </summary>
        event EventHandler IsMovingChanged;

        /// <summary>
        /// Event raised whenever the stage is moved and the position changed.
        /// </summary>
        event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        /// <summary>
        /// Event raised whenever the stage is being calibrated and the position is not necessarily changed.
        /// </summary>
        event EventHandler StageGeometryChanged;

        /// <summary>
        /// Gets the current stage position.
        /// </summary>
        Position CurrentStagePosition { get; }

        /// <summary>
        /// Refreshes the current stage position.
        /// </summary>
        void Refresh();

        /// <summary>
        /// Initiates a move to the specified position.
        /// No promises are made about when the stage completes its motion.
        /// clients should rely on the IsMoving to determine when the move completes.
        /// Once IsMoving transitions to true it will always transition to false.
        /// Clients should check the CurrentStagePosition to determine if the move
        /// has succeeded.
        /// </summary>
        /// <param name="position">The new position.</param>
        void MoveTo(Position position);

        /// <summary>
        /// Returns true if the stage is currently moving.
        /// </summary>
        bool IsMoving { get; }

        /// <summary>
        /// Returns the limits of the stage.
        /// </summary>
        Limits<Position> StageLimits { get; }

        /// <summary>
        /// Gets the FOV correcting angle.
        /// </summary>
        /// <returns></returns>
        Angle GetFovCorrection();

        /// <summary>
        /// Gets the FOV correcting angle derived from the stage tilt angle and FOV correction from OMP.
        /// </summary>
        /// <param name="pos">Position on the stage being examined. Necessary for situations when the number of columns/rows is small.</param>
        /// <returns>Correcting angle derived from the stage tilt angle and FOV correction from OMP.</returns>
        Angle GetFovCorrectionAt(Position pos);
    }

    /// <summary>
    /// Declares the TEM vacuum services.
    /// </summary>
    public interface ITemVacuum
    {
        /// <summary>
        /// Closes the microscope's column valves.
        /// </summary>
        void CloseColumnValves();
    }
}
