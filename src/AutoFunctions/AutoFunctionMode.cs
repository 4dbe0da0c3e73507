/*
 * Run modes stored in auto function settings.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public enum AutoFunctionMode
    {
        None,
        Once,
        Local,
        /// <summary>
        /// The explicit value 4 leaves 3 without a name.
        /// </summary>
        SelectedTiles = 4
    }
}
