using System;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Stage position, movement and field corrections.
    /// </summary>
    public interface IStage
    {
        #region Events
        /// <summary>
        /// Event that is raised when the stage motion state changes
        /// </summary>
        event EventHandler IsMovingChanged;

        /// <summary>
        /// Event raised at every stage position q change, when the grid is at the imaging position
        /// </summary>
        event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        /// <summary>
        /// Carries the settling time as an int.
        /// </summary>
        event EventHandler<int> SettlingTimeUpdateNotification;
        #endregion

        #region Methods
        /// <summary>Gets the current stage position</summary>
        /// <returns>A Position object representing the current stage position</returns>
        /// <exception cref="StageErrorException">Thrown when an error has occurred and position couldn't be determined</exception>
        Position CurrentStagePosition { get; }

        /// <summary>Gets the stage Z pos since this is often needed to determine scan rotation.</summary>
        double StageZ { get; }

        /// <summary>Refreshes the stage position cache</summary>
        void Refresh();

        /// <summary>
        /// Move to the specified position and wait for it to reach destination, settle and optionally wait for settling time with proper events firing
        /// </summary>
        /// <param name="position">Position to go to</param>
        /// <param name="settlingTime"> the caller can specify the amount of time to wait before returning, once the move is complete.</param>
        /// <exception cref="StageTimeoutException">Thrown if a move timeout occurs</exception>
        void MoveTo(Position position, int settlingTime = 0);

        /// <summary>
        /// keeps track of stage motion state
        /// </summary>
        bool IsMoving { get; }

        /// <summary>
        /// This reflects the user and/or application units for the stage.
        /// </summary>
        Limits<Position> StageLimits { get; }

        /// <summary>
        /// Returns the rotational correction for the raster
        /// </summary>
        Angle GetFovCorrection();

        /// <summary>
        /// Returns the rotational correction for the raster for the specified stage position
        /// </summary>
        Angle GetFovCorrectionAt(Position pos);

        /// <summary>
        /// Returns the corrected stage position for the given position, taking into account field corrections to map between
        /// registration space and raster space
        /// </summary>
        Position GetCorrectedStagePosition(Position stagePosition);

        /// <summary>
        /// Given a position in the registration coordinate space, returns a position in tile space that is to be used with the stage
        /// </summary>
        Position GetRawStagePosition(Position stagePosition);

        /// <summary>
        /// Distance kept away from something during stage moves.
        /// </summary>
        Length KeepAwayDistance { get; }

        #endregion
    }
}
