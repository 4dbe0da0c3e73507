using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager;

public class VersionValidator
{
    private readonly Version mapsVersion;
    private readonly List<Version> compatibleVersions;
    private readonly XmlDocument document;

    private Version platformVersion;

    /// <summary>
    /// Each comma- or semicolon-separated entry must parse as a Version, or construction throws.
    /// With a null file the document stays empty and no Maps version validates.
    /// </summary>
    public VersionValidator(string? temPlatformFile, Version mapsVersion, string compatibleOmpVersions)
    {
        this.mapsVersion = mapsVersion;

        // Parse the available compatibility values into Version objects
        compatibleVersions = compatibleOmpVersions
            .Split(new[] { ',', ';' })
            .Select(Version.Parse)
            .ToList();

        document = new XmlDocument();

        if (temPlatformFile != null)
        {
            document.Load(temPlatformFile);
        }
    }

    public string PlatformVersion => platformVersion.ToString();

    public string MapsVersion => mapsVersion.ToString();

    public (bool inRange, bool onlyOlder) ValidateCompatibility()
    {
        // Validate both plugin and platform
        // plugin must have newest platform installed
        var pluginStatus = ValidatePluginCompatibility();

        // Platform can only work with declared maps version
        var platformStatus = ValidatePlatformCompatibility() || pluginStatus.inRange;
        return (platformStatus, pluginStatus.onlyOlder);
    }

    public bool ValidatePlatformCompatibility()
    {
        // Retrieve the allowed compatibility versions for Maps application.
        List<Version> compatibleMapsVersion = document
            .SelectNodes(
                "/RendarioSoftwareCompatibilityList/Dependency[@Product='Maps']/CompatibilityDescriptor[@Status = 'FullyCompatible']/@Version")
            ?.Cast<XmlNode>()
            .Select(v => Version.Parse(v.Value)).ToList() ?? new List<Version>();

        // Make sure the currently installed Maps application falls into the allowed range.
        return compatibleMapsVersion.Any(range => IsInRange(mapsVersion, range));
    }

    public (bool inRange, bool onlyOlder) ValidatePluginCompatibility()
    {
        // Retrieve the allowed compatibility versions for OMP interface.
        var pluginVersion = document.SelectSingleNode("/RendarioSoftwareCompatibilityList[@Product = 'TEM_Platform']/@Version");

        if (pluginVersion != null)
        {
            // Without the attribute, platformVersion keeps its previous value and may still be
            // null here.
            platformVersion = Version.Parse(pluginVersion.Value);
        }

        if (platformVersion == null)
        {
            return (false, false);
        }

        // Make sure the currently installed OMP interface falls into the allowed range.
        return new(compatibleVersions.Any(range => IsInRange(platformVersion, range)), IsExperimentalOnly(platformVersion, compatibleVersions));
    }

    public static bool IsInRange(Version version, Version range)
    {
        if (range.Build == -1)
        {
            version = new Version(version.Major, version.Minor);
            range = new Version(range.Major, range.Minor);
        }
        else if (range.Revision == -1)
        {
            version = new Version(version.Major, version.Minor, version.Build);
            range = new Version(range.Major, range.Minor, range.Build);
        }

        return version == range;
    }

    /// <summary>
    /// True when no listed version shares the platform's major.minor but one is exactly one minor
    /// behind. For example, with 3.4 listed, platform 3.5.0 yields true and 3.4.2 yields false.
    /// </summary>
    private static bool IsExperimentalOnly(Version platformVersion, List<Version> compatibleVersions) =>
        !compatibleVersions.Exists(x => x.Major == platformVersion.Major && x.Minor == platformVersion.Minor) &&
        compatibleVersions.Exists(x => x.Major == platformVersion.Major && x.Minor + 1 == platformVersion.Minor);
}
