using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Xunit;

namespace Syvania.Tests.Server;

/// <summary>A test account of stubs/SyvaniaServerStub/accounts.json (passwords from README.md); Id is the user id of a new account.</summary>
public sealed record Account(string Email, string Password, Guid CompanyId, UserRole Role, Guid Id = default)
{
    public static readonly Account Admin = new("admin@platform.test", "Platform-Admin-2026", Guid.Parse("b248d75b-5af8-4f48-aaa6-c01a935d5565"), UserRole.PlatformAdministrator);
    public static readonly Account Developer = new("admin@developer.test", "Developer-Admin-2026", Guid.Parse("eacea4bc-61f9-4452-a0a8-e93153ec36f1"), UserRole.DeveloperAdministrator);
    public static readonly Account Agent = new("agent@brokerage.test", "Brokerage-Agent-2026", Guid.Parse("e930069f-7708-41f9-a44b-8a09de4d5de4"), UserRole.Agent);
}

// AppSession is static: every test that signs in belongs to this collection, which runs alone.
[CollectionDefinition("Server", DisableParallelization = true)]
public sealed class ServerCollection : ICollectionFixture<StandInServer>;

/// <summary>
/// The server stand-in as a child process on a free 127.0.0.1 port (dotnet SyvaniaServerStub.dll
/// --port N --releases DIR, built through the test project's reference), serving one installer; killed on dispose.
/// </summary>
public sealed class StandInServer : IAsyncLifetime, IDisposable
{
    public const string InstallerName = "Syvania-99.1.0-setup.exe";
    readonly List<string> console = new();
    readonly Dictionary<Guid, CompanyLicense> licenses = new();
    readonly string releases = Directory.CreateTempSubdirectory("syvania-releases-").FullName;
    Process? process;

    public Uri Address { get; private set; } = null!;

    public byte[] Installer { get; } = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray();

    public static async Task<StandInServer> StartAsync()
    {
        var server = new StandInServer();
        await server.InitializeAsync();
        return server;
    }

    public async Task InitializeAsync()
    {
        File.WriteAllBytes(Path.Combine(releases, InstallerName), Installer);
        var port = FreePort();
        Address = new Uri($"http://127.0.0.1:{port}/");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(StubPath())!
        };
        foreach (var argument in new[] { StubPath(), "--port", port.ToString(), "--releases", releases }) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (console) console.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (console) console.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var http = new HttpClient { BaseAddress = Address, Timeout = TimeSpan.FromSeconds(2) };
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(100))
        {
            if (process.HasExited) break;
            try
            {
                if ((await http.GetAsync("api/health")).StatusCode == HttpStatusCode.OK) return;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        Dispose();
        throw new InvalidOperationException("The stand-in did not answer api/health:\n" + Output());
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string StubPath()
    {
#if DEBUG
        const string configuration = "Debug";
#else
        const string configuration = "Release";
#endif
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "Syvania.sln"))) folder = folder.Parent;
        var path = Path.Combine(folder?.FullName ?? ".", "stubs", "SyvaniaServerStub", "bin", configuration, "net10.0", "SyvaniaServerStub.dll");
        return File.Exists(path) ? path : throw new FileNotFoundException("Build stubs/SyvaniaServerStub first.", path);
    }

    string Output() { lock (console) return string.Join('\n', console); }

    /// <summary>The number-th set-password code the stand-in printed for the address instead of mailing it.</summary>
    public async Task<string> MailedCodeAsync(string email, int number = 1)
    {
        var pattern = new Regex(@"code (\d{8}) for " + Regex.Escape(email) + ",");
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(10); await Task.Delay(50))
            if (pattern.Matches(Output()).ElementAtOrDefault(number - 1) is { } match) return match.Groups[1].Value;
        throw new InvalidOperationException("No code was printed for " + email);
    }

    public SyvaniaServerClient NewClient() => new(Address);

    /// <summary>Signs in as LoginWindow does: the client keeps the token, AppSession gets the server's identity and grant.
    /// A company account first gets a licence, pushed by the platform administrator.</summary>
    public async Task<(SyvaniaServerClient Client, ServerIdentity Identity)> SignInAsync(Account account)
    {
        if (account.CompanyId != Account.Admin.CompanyId) await LicenseAsync(account.CompanyId);
        var client = NewClient();
        var result = await client.AuthenticateAsync(account.Email, account.Password);
        Assert.True(result.IsAuthenticated, result.Detail);
        var identity = result.Identity!;
        AppSession.SignIn(identity.UserId, identity.CompanyId, identity.DisplayName, identity.Email, identity.Role, true);
        AppSession.ConfirmAccess(identity.Access);
        return (client, identity);
    }

    public Task<SyvaniaServerClient> AdminAsync() => ClientAsync(Account.Admin);

    /// <summary>A client signed in as the account; AppSession is left alone.</summary>
    public async Task<SyvaniaServerClient> ClientAsync(Account account)
    {
        var client = NewClient();
        var result = await client.AuthenticateAsync(account.Email, account.Password);
        Assert.True(result.IsAuthenticated, result.Detail);
        return client;
    }

    /// <summary>The licence the platform administrator pushed for the company, as LicenseEditWindow does; pushed once per
    /// stand-in, so pdfImport only counts for the first push.</summary>
    public async Task<CompanyLicense> LicenseAsync(Guid companyId, bool pdfImport = true)
    {
        if (licenses.TryGetValue(companyId, out var known)) return known;
        var license = new CompanyLicense
        {
            CompanyId = companyId, PlanName = "Test", Status = LicenseStatus.Active, StartsAtUtc = DateTime.UtcNow.AddDays(-1), MaximumUsers = 20,
            IncludesPdfImport = pdfImport
        };
        var pushed = await CompanyLicenseSynchronizationService.SaveAsync(await AdminAsync(), license);
        Assert.True(pushed.IsSuccessful, pushed.Detail);
        return licenses[companyId] = license;
    }

    /// <summary>A new account, saved by the platform administrator, whose password is set with the printed invitation code.</summary>
    public async Task<Account> NewAccountAsync(Guid companyId, UserRole role)
    {
        await LicenseAsync(companyId);
        var account = new Account($"{role}-{Guid.NewGuid():N}@example.test".ToLowerInvariant(), "Test-Password-2026", companyId, role, Guid.NewGuid());
        var saved = await (await AdminAsync()).SaveUserAsync(account.Id, companyId, "Test " + role, account.Email, role, true);
        Assert.True(saved.IsSuccessful, saved.Detail);
        var set = await NewClient().CompletePasswordRecoveryAsync(account.Email, await MailedCodeAsync(account.Email), account.Password);
        Assert.True(set.IsSuccessful, set.Detail);
        return account;
    }

    public Task DisposeAsync()
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (process is not null)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            process.WaitForExit(5000);
            process.Dispose();
            process = null;
        }
        if (Directory.Exists(releases)) Directory.Delete(releases, true);
    }
}
