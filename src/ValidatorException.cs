/*
 * Exception carrying a validation error message, passed unchanged to the base Exception.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using System;

    public class ValidatorException : Exception
    {
        public ValidatorException(string message)
            : base(message)
        {
        }
    }
}
