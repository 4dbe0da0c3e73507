/*
 * Declares Eftem field-of-view queries. View size and orientation are computed for a
 * FovContextEftem such as GetCurrentFovContext yields, alongside the current magnification, each
 * camera's magnifications, and the one closest to a required field size.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    using System.Collections.Generic;

    using Rendario.Applications.Perseus.Base.Types;

    public interface IOpticsFovEftem
    {
        FieldSize GetViewSize(FovContextEftem fovContext);

        Angle GetViewOrientation(FovContextEftem fovContext);

        FovContextEftem GetCurrentFovContext();

        MagnificationTem CurrentMagnification { get; }

        IEnumerable<MagnificationTem> GetMagnificationsForCamera(string cameraName);

        MagnificationTem GetClosestMagnification(string cameraName, double requiredFieldSize);
    }
}
