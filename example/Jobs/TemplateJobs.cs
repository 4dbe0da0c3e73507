using System;
using System.Collections.Generic;

namespace Example
{
    public static class TemplateJobs
    {
        public static void Register(IDictionary<string, Action<ExampleHost, string[]>> jobs)
        {
        }
    }
}
