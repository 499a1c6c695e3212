using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Syvania.Client.Infrastructure;
using Xunit;

namespace Syvania.Tests.Jobs;

/// <summary>The server stand-in as a child process on a free loopback port, stopped on dispose.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    public const string PlatformAdmin = "admin@platform.test", PlatformPassword = "Platform-Admin-2026";
    public static readonly Guid Brokerage = Guid.Parse("e930069f-7708-41f9-a44b-8a09de4d5de4");
    Process? process;
    public Uri Address { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Syvania.sln"))) root = Path.GetDirectoryName(root)!;
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "SyvaniaServerStub", "bin"), "SyvaniaServerStub.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port}")
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient { BaseAddress = Address };
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try { if ((await http.GetAsync("api/health")).IsSuccessStatusCode) return; } catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        throw new TimeoutException("The server stand-in did not start.");
    }

    public async Task<SyvaniaServerClient> SignInAsync(string email = PlatformAdmin, string password = PlatformPassword)
    {
        var client = new SyvaniaServerClient(Address);
        Assert.True((await client.AuthenticateAsync(email, password)).IsAuthenticated);
        return client;
    }

    public Task DisposeAsync()
    {
        if (process is { HasExited: false }) { process.Kill(true); process.WaitForExit(5000); }
        process?.Dispose();
        return Task.CompletedTask;
    }
}
