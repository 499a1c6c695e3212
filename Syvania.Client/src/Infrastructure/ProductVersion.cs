/*
 * Computes the displayed version once from the executing assembly, preferring the informational
 * version over the numeric one, with a dash when neither exists.
 */
using System.Reflection;

namespace Syvania.Client.Infrastructure;

internal static class ProductVersion
{
    public static string Current { get; } = Resolve();

    private static string Resolve()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+', 2)[0];

        var version = assembly.GetName().Version;
        return version is null ? "–" : version.Build < 0 ? $"{version.Major}.{version.Minor}" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
