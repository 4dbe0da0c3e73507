/*
 * Key contract for alignment correction tables that exposes an integer magnification value.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface IAlignmentCorrectionKey
    {
        int MagnificationValue { get; }
    }
}
