using System;
using System.Collections.Generic;

namespace Example
{
    public static class AcquisitionJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
        }
    }
}
