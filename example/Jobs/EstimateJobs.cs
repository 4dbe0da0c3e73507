using System;
using System.Collections.Generic;

namespace Example
{
    public static class EstimateJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
        }
    }
}
