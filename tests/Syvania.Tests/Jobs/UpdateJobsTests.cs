/*
 * Tests WindowsUpdateService against the server's releases: a check that offers 99.1.0, the
 * download of its installer into a per-version folder under ApplicationPaths.UpdatesFolder, and
 * the refusal of a release record whose hash was replaced. Each test deletes its version folder
 * first, so files left by earlier runs cannot satisfy the assertions.
 */
using System.Security.Cryptography;
using Syvania.Client.Infrastructure;
using Syvania.Tests.Server;
using Xunit;

namespace Syvania.Tests.Jobs;

/// <summary>The update check and installer download (WindowsUpdateService) against the stand-in's releases folder.</summary>
[Collection("Server")]
public class UpdateJobsTests(StandInServer server)
{
    [Fact]
    public async Task A_newer_release_on_the_server_is_offered_and_its_installer_downloaded_intact()
    {
        var folder = Path.Combine(ApplicationPaths.UpdatesFolder, "99.1.0");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        using var updates = new WindowsUpdateService(server.NewClient());

        var check = await updates.CheckAsync();
        // check.Error serves as the failure message when the check fails or offers nothing.
        Assert.True(check is { IsSuccessful: true, IsUpdateAvailable: true }, check.Error);
        Assert.Equal("99.1.0", check.Release!.Version);
        // The check also records the offered version in the saved update state.
        Assert.Equal("99.1.0", (await updates.LoadStateAsync()).AvailableVersion);

        var installer = await updates.DownloadAsync(check.Release);
        // The installer lands in a folder named after the release version, under the installer's
        // name on the server.
        Assert.Equal(Path.Combine(folder, StandInServer.InstallerName), installer);
        // A byte-for-byte comparison with the server's installer shows the download is intact.
        Assert.Equal(server.Installer, await File.ReadAllBytesAsync(installer));
    }

    [Fact]
    public async Task An_installer_that_does_not_match_the_release_hash_is_refused_and_not_kept()
    {
        using var updates = new WindowsUpdateService(server.NewClient());
        // The with expression copies the offered release but changes the version, so it downloads
        // into its own folder, and replaces the Sha256 value.
        var release = (await updates.CheckAsync()).Release! with { Version = "99.1.7", Sha256 = new string('0', 64) };
        var folder = Path.Combine(ApplicationPaths.UpdatesFolder, "99.1.7");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);

        await Assert.ThrowsAsync<CryptographicException>(() => updates.DownloadAsync(release));
        // GetFiles would throw if the folder did not exist, so this asserts that the download
        // created the folder and removed the refused file.
        Assert.Empty(Directory.GetFiles(folder));
    }
}
