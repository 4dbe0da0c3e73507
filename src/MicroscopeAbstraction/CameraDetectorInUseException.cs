/*
 * Serializable AcquisitionException subtype whose three constructors only pass an optional message
 * and inner exception on to the base class, adding no state of its own.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    [Serializable]
    internal class CameraDetectorInUseException : AcquisitionException
    {
        public CameraDetectorInUseException()
        {
        }

        public CameraDetectorInUseException(string message) : base(message)
        {
        }

        public CameraDetectorInUseException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
