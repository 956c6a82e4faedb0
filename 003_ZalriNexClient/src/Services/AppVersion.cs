/*
 * Reads the client version from its own assembly, falling back to 0.0.0, and shows three parts,
 * for example v1.2.3.
 */
namespace ZalriNex.Client.Services;

/// <summary>The running client's version.</summary>
public static class AppVersion
{
    public static Version Current { get; } = typeof(AppVersion).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public static string Display => "v" + Current.ToString(3);
}
