/*
 * Tests the update check and download against an in-process service that serves a temporary
 * releases folder. Each test starts the service and calls UseNewHome before it creates
 * AppUpdateService. It then writes files named GestorCertificados-<version> into the folder.
 */
using System.Security.Cryptography;
using GestorCertificados.Services;
using static GestorCertificados.Tests.TestHarness;

namespace GestorCertificados.Tests;

public sealed class UpdateTests
{
    [Fact]
    public async Task NewerRelease_IsFoundDownloadedAndVerified_OwnVersionIsNot()
    {
        var releases = Directory.CreateTempSubdirectory("gestor-releases-").FullName;
        await using var service = CreateService("--ReleasesFolder", releases);
        await service.StartAsync(TestContext.Current.CancellationToken);
        UseNewHome(UrlOf(service));
        var updates = new AppUpdateService(new LicenseApiClient());
        // An empty releases folder gives no update.
        Assert.Null(await updates.CheckAsync());

        // An older version (0.9.0) and one equal to the assembly's own version both still give
        // null.
        File.WriteAllBytes(Path.Combine(releases, "GestorCertificados-0.9.0.exe"), [1]);
        var ownVersion = typeof(AppUpdateService).Assembly.GetName().Version;
        File.WriteAllBytes(Path.Combine(releases, $"GestorCertificados-{ownVersion}.exe"), [2]);
        Assert.Null(await updates.CheckAsync());

        // Random bytes, so the byte-for-byte comparison proves the downloaded content came from
        // this file.
        var installer = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(Path.Combine(releases, "GestorCertificados-1.2.0.exe"), installer);
        var release = await updates.CheckAsync();
        Assert.Equal("1.2.0", release?.Version);

        var path = await updates.DownloadAsync(release!);
        Assert.Equal(installer, File.ReadAllBytes(path));
        File.Delete(path);
    }

    [Fact]
    public async Task Download_ThatDoesNotMatchItsHash_FailsAndLeavesNoFile()
    {
        var releases = Directory.CreateTempSubdirectory("gestor-releases-").FullName;
        File.WriteAllBytes(Path.Combine(releases, "GestorCertificados-2.0.0.msi"), [1, 2, 3]);
        await using var service = CreateService("--ReleasesFolder", releases);
        await service.StartAsync(TestContext.Current.CancellationToken);
        UseNewHome(UrlOf(service));
        var updates = new AppUpdateService(new LicenseApiClient());
        var release = (await updates.CheckAsync())!;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => updates.DownloadAsync(release with { Sha256 = Convert.ToHexString(SHA256.HashData([9])) }));

        Assert.Equal("La actualización descargada no coincide con la versión publicada y se ha descartado.", error.Message);
        // Checks that no file with the release's name is left in the temp folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "GestorCertificados-2.0.0.msi")));
    }
}
