using System;
using System.Collections.Generic;

namespace Example
{
    public static class CorrectionJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
        }
    }
}
