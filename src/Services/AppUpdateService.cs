using System.Diagnostics;
using System.Security.Cryptography;
using GestorCertificados.Models;

namespace GestorCertificados.Services;

public sealed class AppUpdateService
{
    private readonly LicenseApiClient _licenseApiClient;

    public AppUpdateService(LicenseApiClient licenseApiClient)
    {
        _licenseApiClient = licenseApiClient;
    }

    public async Task<AppRelease?> CheckAsync()
    {
        var release = await _licenseApiClient.GetLatestReleaseAsync();
        var currentVersion = typeof(AppUpdateService).Assembly.GetName().Version;
        return release is not null &&
            Version.TryParse(release.Version, out var version) &&
            version > currentVersion
                ? release
                : null;
    }

    public async Task<string> DownloadAsync(AppRelease release)
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(release.DownloadUrl.LocalPath));
        await using (var file = File.Create(path))
        {
            await _licenseApiClient.DownloadAsync(release.DownloadUrl, file);
        }

        byte[] hash;
        // The file is reopened after the write block has closed it, so the hash covers every byte
        // written.
        await using (var file = File.OpenRead(path))
        {
            hash = await SHA256.HashDataAsync(file);
        }

        if (!Convert.ToHexString(hash).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException(
                "La actualización descargada no coincide con la versión publicada y se ha descartado.");
        }

        return path;
    }

    public static void LaunchInstaller(string path)
    {
        // Shell execution lets the operating system open the file with its associated program, and
        // the started process is not waited for.
        using var process = Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true
        });
    }
}
