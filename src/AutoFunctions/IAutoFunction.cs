/*
 * Pairs a read-only definition with settings that carry its mode; Clone returns another
 * IAutoFunction.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public interface IAutoFunction : INotifyPropertyChanged
    {
        IAutoFunctionDefinition Definition { get; }

        IAutoFunctionSettings Settings { get; }

        IAutoFunction Clone();
    }
}
