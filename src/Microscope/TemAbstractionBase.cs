using System;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
  /// <summary>
  /// Basic logging helper class maintaining the logOriginator.  This setting is the
  /// Component field in the log.  This is the base class for other OMP / TEM classes.
  /// </summary>
  internal abstract class TemAbstractionBase
  {
    /// <summary>
    /// Written as the Component field of every log entry from this instance.
    /// </summary>
    public string LogOriginator { get; private set; }

    protected TemAbstractionBase(string logOriginator)
    {
      LogOriginator = logOriginator;
    }

    protected void LogInfo(string message)
    {
      // All helpers pass the same fixed second argument; only the severity differs.
      Log.Write(message, LogSeverity.Info, "Developer2", LogOriginator);
    }

    protected void LogWarning(string message)
    {
      Log.Write(message, LogSeverity.Warning, "Developer2", LogOriginator);
    }

    protected void LogError(string message)
    {
      Log.Write(message, LogSeverity.Error, "Developer2", LogOriginator);
    }

    protected void LogException(string message, Exception ex )
    {
      Log.WriteException(message, "Developer2", LogOriginator, ex);
    }
  }
}
