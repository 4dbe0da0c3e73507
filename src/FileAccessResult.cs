/*
 * Reports a file operation's outcome: a null error message means success, so the parameterless
 * constructor, or passing null, yields Success.
 */
using Maps.Plugins.Data;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class FileAccessResult
    {
        public bool Success => ErrorMessage == null;

        public bool Failure => ErrorMessage != null;

        public string ErrorMessage
        {
            get;
        }

        public FileAccessResult()
        {
        }

        /// <param name="errorMessage">Not null if there was an error.</param>
        public FileAccessResult(string errorMessage)
        {
            this.ErrorMessage = errorMessage;
        }
    }
}
