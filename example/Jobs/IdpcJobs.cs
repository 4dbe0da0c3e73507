using System;
using System.Collections.Generic;

namespace Example
{
    public static class IdpcJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
        }
    }
}
