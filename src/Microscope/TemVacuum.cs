/*
 * Closes the instrument's column vacuum valves by a direct call through OmpFactory, using the
 * class name as the log originator.
 */
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Microscope
{
  /// <summary>
  /// Manages the TEM's vacuum subsystem.
  /// </summary>
  class TemVacuum : TemAbstractionBase, ITemVacuum
  {
    public TemVacuum()
      : base(typeof(TemVacuum).Name)
    {
    }

    public void CloseColumnValves()
    {
      OmpFactory.Instrument.Vacuum.CloseColumnValves();
    }
  }
}
