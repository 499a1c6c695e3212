/*
 * Counts nested cache-refresh scopes in the current async flow; IsActive is true while at least
 * one scope is undisposed.
 */
using System.Net.Http;
using System.Text.Json;

namespace Syvania.Client.Infrastructure;

internal sealed class ServerCacheRefreshScope : IDisposable
{
    private static readonly AsyncLocal<int> Depth = new();
    public static bool IsActive => Depth.Value > 0;
    public ServerCacheRefreshScope() => Depth.Value++;
    public void Dispose() => Depth.Value--;
}
