using Syvania.Client.Infrastructure;

namespace Syvania.Tests.Client;

// The client has no InternalsVisibleTo: its internal static classes are called by reflection.
static class Internals
{
    public static T Method<T>(string type, string name) where T : Delegate =>
        typeof(ApplicationPaths).Assembly.GetType("Syvania.Client.Infrastructure." + type, true)!.GetMethod(name)!.CreateDelegate<T>();
}
