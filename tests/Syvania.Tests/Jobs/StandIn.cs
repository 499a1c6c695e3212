using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Xunit;

namespace Syvania.Tests.Jobs;

/// <summary>A test account of stubs/SyvaniaServerStub/accounts.json (passwords from README.md).</summary>
public sealed record Login(string Email, string Password, Guid CompanyId, UserRole Role, Guid Id = default)
{
    public static readonly Guid PlatformId = Guid.Parse("b248d75b-5af8-4f48-aaa6-c01a935d5565");
    public static readonly Guid DeveloperId = Guid.Parse("eacea4bc-61f9-4452-a0a8-e93153ec36f1");
    public static readonly Guid BrokerageId = Guid.Parse("e930069f-7708-41f9-a44b-8a09de4d5de4");
    public static readonly Login Admin = new("admin@platform.test", "Platform-Admin-2026", PlatformId, UserRole.PlatformAdministrator);
    public static readonly Login Developer = new("admin@developer.test", "Developer-Admin-2026", DeveloperId, UserRole.DeveloperAdministrator);
}

// AppSession is static: tests that set it run in this collection, alone.
[CollectionDefinition("AppSession", DisableParallelization = true)]
public sealed class AppSessionCollection;

/// <summary>The stand-in as a child process on a free loopback port, one per test class, serving one installer; killed on dispose.</summary>
public sealed class StandIn : IAsyncLifetime
{
    public const string InstallerName = "Syvania-99.1.0-setup.exe";
    readonly List<string> console = new();
    readonly HashSet<Guid> licensed = new();
    readonly string releases = Directory.CreateTempSubdirectory("syvania-releases-").FullName;
    Process? process;

    public Uri Address { get; private set; } = null!;

    public byte[] Installer { get; } = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray();

    // The client's data folder (logs, update state, downloads) goes beside the test binaries.
    [ModuleInitializer]
    internal static void UsePortableDataFolder() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "portable.mode"), "");

    public async Task InitializeAsync()
    {
        File.WriteAllBytes(Path.Combine(releases, InstallerName), Installer);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();

        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "Syvania.sln"))) folder = folder.Parent;
#if DEBUG
        const string configuration = "Debug";
#else
        const string configuration = "Release";
#endif
        var stub = Path.Combine(folder!.FullName, "stubs", "SyvaniaServerStub", "bin", configuration, "net10.0", "SyvaniaServerStub.dll");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(stub)!
        };
        foreach (var argument in new[] { stub, "--port", Address.Port.ToString(), "--releases", releases }) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        DataReceivedEventHandler keep = (_, e) => { if (e.Data is not null) lock (console) console.Add(e.Data); };
        process.OutputDataReceived += keep;
        process.ErrorDataReceived += keep;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(60) && !process.HasExited; await Task.Delay(100))
            if ((await NewClient().CheckConnectionAsync()).IsConnected) return;
        await DisposeAsync();
        throw new InvalidOperationException("The stand-in did not answer api/health:\n" + string.Join('\n', console));
    }

    public SyvaniaServerClient NewClient() => new(Address);

    public async Task<SyvaniaServerClient> SignInAsync(Login login)
    {
        var client = NewClient();
        var result = await client.AuthenticateAsync(login.Email, login.Password);
        Assert.True(result.IsAuthenticated, result.Detail);
        return client;
    }

    /// <summary>The number-th set-password code the stand-in printed for the address instead of mailing it.</summary>
    public async Task<string> MailedCodeAsync(string email, int number = 1)
    {
        var pattern = new Regex(@"code (\d+) for " + Regex.Escape(email) + ",");
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(10); await Task.Delay(50))
            lock (console)
                if (console.Select(line => pattern.Match(line)).Where(m => m.Success).ElementAtOrDefault(number - 1) is { } match) return match.Groups[1].Value;
        throw new InvalidOperationException("No code was printed for " + email);
    }

    /// <summary>The platform administrator pushes a licence for the company, as LicenseEditWindow does.</summary>
    public async Task<CompanyLicense> LicenseAsync(Guid companyId, bool pdfImport = true)
    {
        var license = new CompanyLicense { CompanyId = companyId, Status = LicenseStatus.Active, StartsAtUtc = DateTime.UtcNow.AddDays(-1), MaximumUsers = 20, IncludesPdfImport = pdfImport };
        var pushed = await CompanyLicenseSynchronizationService.SaveAsync(await SignInAsync(Login.Admin), license);
        Assert.True(pushed.IsSuccessful, pushed.Detail);
        return license;
    }

    public async Task EnsureLicensedAsync(Guid companyId)
    {
        if (companyId != Login.PlatformId && licensed.Add(companyId)) await LicenseAsync(companyId);
    }

    /// <summary>A new account saved by the platform administrator, its password set with the invitation code.</summary>
    public async Task<Login> NewAccountAsync(Guid companyId, UserRole role)
    {
        await EnsureLicensedAsync(companyId);
        var login = new Login($"{role}-{Guid.NewGuid():N}@example.test".ToLowerInvariant(), "Jobs-Password-2026", companyId, role, Guid.NewGuid());
        var saved = await (await SignInAsync(Login.Admin)).SaveUserAsync(login.Id, companyId, "Test " + role, login.Email, role, true);
        Assert.True(saved.IsSuccessful, saved.Detail);
        var set = await NewClient().CompletePasswordRecoveryAsync(login.Email, await MailedCodeAsync(login.Email), login.Password);
        Assert.True(set.IsSuccessful, set.Detail);
        return login;
    }

    public Task DisposeAsync()
    {
        try { if (process is { HasExited: false }) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        process?.WaitForExit(5000);
        process?.Dispose();
        process = null;
        if (Directory.Exists(releases)) Directory.Delete(releases, true);
        return Task.CompletedTask;
    }
}
