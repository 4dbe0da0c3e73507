using System;
using System.Collections.Generic;

namespace Example
{
    public static class AutoFunctionJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
        }
    }
}
