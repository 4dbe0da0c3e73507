using System;
using System.Collections.Generic;

namespace Example
{
    public static class GateJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
        }
    }
}
