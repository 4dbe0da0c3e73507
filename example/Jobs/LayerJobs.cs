using System;
using System.Collections.Generic;

namespace Example
{
    public static class LayerJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
        }
    }
}
