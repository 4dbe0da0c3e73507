/*
 * Base camera model contract: a read-only name, a settable selection flag and a change event.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface ICameraModel
    {
        string CameraName { get; }

        bool IsSelected { get; set; }

        event EventHandler CameraChanged;
    }
}
