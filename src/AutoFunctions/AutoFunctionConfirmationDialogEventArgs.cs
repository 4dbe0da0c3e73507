/*
 * Carries a failed auto function's name and message. Without a custom message it builds one: name
 * "Focus" gives "Focus failed."
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.AutoFunctions
{
    public class AutoFunctionConfirmationDialogEventArgs : EventArgs
    {
        public string AutoFunctionName { get; }
        public string ErrorMessage { get; }

        public AutoFunctionConfirmationDialogEventArgs(string name, string customErrorMessage = default) : base()
        {
            AutoFunctionName = name;
            ErrorMessage = customErrorMessage ?? (name + " failed.");
        }
    }
}
