/*
 * Fixed identifier tagging this plugin's jobs and post-acquisition registrations.
 */
using System;


namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public static class PluginGuidHolder
    {
        public static readonly Guid Guid = new Guid("{9228DB87-59FE-48DB-819E-AF92F59751F5}");
    }
}
