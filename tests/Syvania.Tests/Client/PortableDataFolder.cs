using System.Runtime.CompilerServices;

namespace Syvania.Tests.Client;

/// <summary>
/// Puts ApplicationPaths in portable mode before any test runs, so the client's data folder is
/// bin/.../Data (emptied here) and never the user's LocalApplicationData.
/// </summary>
static class PortableDataFolder
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "portable.mode"), "");
        var data = Path.Combine(AppContext.BaseDirectory, "Data");
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }
}
