/*
 * Declares TEM field-of-view queries. View size and orientation come from a FovContextTem,
 * alongside the current magnification, per-camera magnifications, and the magnification closest to
 * a required field size.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System.Collections.Generic;

    using Rendario.Applications.Perseus.Base.Types;

    public interface IOpticsFovTem
    {
        FieldSize GetViewSize(FovContextTem fovContext);

        Angle GetViewOrientation(FovContextTem fovContext);

        FovContextTem GetCurrentFovContext();

        MagnificationTem CurrentMagnification { get; }

        IEnumerable<MagnificationTem> GetMagnificationsForCamera(string cameraName);

        MagnificationTem GetClosestMagnification(string cameraName, double requiredFieldSize);
    }
}
