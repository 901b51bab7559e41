/*
 * Derives the version and user agent from the executing assembly's name and version, with fixed
 * fallbacks.
 */
using System.Reflection;

namespace WaveSmith.Desktop;

/// <summary>Public release identity kept in one place.</summary>
internal static class ProductRelease
{
    /// <summary>
    /// ToString(3) keeps only the first three version fields.
    /// </summary>
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "10.9.1";
    public static string UserAgent { get; } =
        (Assembly.GetExecutingAssembly().GetName().Name ?? "WaveSmith") + "/" + Version;
}
