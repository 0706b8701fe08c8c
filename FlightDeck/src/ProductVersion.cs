using System.Reflection;
using System.Text.RegularExpressions;

namespace FlightDeck;

/// Single source for the host version shown to people and sent as an update User-Agent.
public static partial class ProductVersion
{
    // Prefer the informational version, falling back to the three-part
    // assembly version only when that attribute is absent.
    public static string PublicVersion { get; } =
        WithoutBuildMetadata(
            typeof(ProductVersion).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? typeof(ProductVersion).Assembly.GetName().Version?.ToString(3)
                ?? "0.0.0");

    /// <summary>
    /// Build metadata after "+" is dropped, and an alpha number is spelled out, e.g.
    /// "1.2.3-alpha.4+abc" shows as "1.2.3-alpha.4 · 内测 Alpha 4".
    /// </summary>
    public static string Display => DisplayFor(PublicVersion);

    public static string UserAgent => $"FlightDeck/{PublicVersion}";

    public static string DisplayFor(string version)
    {
        var value = WithoutBuildMetadata(version);
        var match = AlphaRelease().Match(value);
        return match.Success ? $"{value} · 内测 Alpha {match.Groups[1].Value}" : value;
    }

    static string WithoutBuildMetadata(string version) => version.Split('+', 2)[0];

    /// <summary>
    /// Only exact x.y.z-alpha.N strings match; "1.2.3-alpha.4.1" or "-beta.1" are shown unchanged.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]+\.[0-9]+\.[0-9]+-alpha\.([0-9]+)\z", RegexOptions.CultureInvariant)]
    private static partial Regex AlphaRelease();
}
