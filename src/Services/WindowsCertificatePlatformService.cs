/*
 * Lists the current user's usable certificates on Windows and makes Chrome auto-select a chosen
 * one. LoadIdentitiesAsync reads the personal store and turns each qualifying certificate into a
 * CertificateIdentity keyed by its SHA-256 thumbprint. ApplyAndOpenChromeAsync locates chrome.exe,
 * writes the identity as the wildcard rule in the per-user AutoSelectCertificateForUrls policy
 * key, asks a running browser to reload policy and opens a new window. Both methods do their work
 * synchronously and return completed tasks.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using GestorCertificados.Models;

namespace GestorCertificados.Services;

[SupportedOSPlatform("windows")]
public sealed class WindowsCertificatePlatformService : ICertificatePlatformService
{
    private const string PolicyPath = @"Software\Policies\Google\Chrome\AutoSelectCertificateForUrls";

    public string PlatformName => "Windows";

    public Task<IReadOnlyList<CertificateIdentity>> LoadIdentitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // OpenExistingOnly makes opening fail rather than create the store when it does not exist.
        store.Open(OpenFlags.OpenExistingOnly);

        var now = DateTimeOffset.UtcNow;
        // Keeps unexpired certificates that have a private key, drops those whose subject yields
        // no CN, L, O or OU, keeps the first of any sharing a thumbprint, and sorts by display
        // name ignoring case.
        var identities = store.Certificates
            .Where(certificate => certificate.HasPrivateKey)
            .Where(certificate => certificate.NotAfter.ToUniversalTime() > now)
            .Select(ToIdentity)
            .Where(identity => identity.Subject.ToChromeFields().Count > 0)
            .DistinctBy(identity => identity.Id)
            .OrderBy(identity => identity.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        return Task.FromResult<IReadOnlyList<CertificateIdentity>>(identities);
    }

    public Task ApplyAndOpenChromeAsync(
        CertificateIdentity identity,
        Uri? destination,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Chrome is located before the registry is touched, so a missing browser leaves the policy
        // unchanged.
        var chromePath = FindChromePath()
                         ?? throw new InvalidOperationException("Google Chrome no está instalado.");

        ApplyPolicy(identity);
        RefreshAndOpenChrome(chromePath, destination);

        return Task.CompletedTask;
    }

    private static CertificateIdentity ToIdentity(X509Certificate2 certificate)
    {
        // The lowercase SHA-256 thumbprint serves as Id, so the duplicate check in
        // LoadIdentitiesAsync compares thumbprints.
        return new CertificateIdentity(
            certificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant(),
            DistinguishedNameParser.ToPrincipal(certificate.SubjectName),
            DistinguishedNameParser.ToPrincipal(certificate.IssuerName),
            certificate.NotAfter.ToUniversalTime());
    }

    private static void ApplyPolicy(CertificateIdentity identity)
    {
        var rule = ChromePolicyRule.Create(identity);
        using var key = Registry.CurrentUser.CreateSubKey(PolicyPath, true)
                        ?? throw new InvalidOperationException(
                            "No se pudo abrir la política de Chrome para el usuario actual.");

        // Scans existing string values for rules whose pattern is "*": the first one found is
        // overwritten in place and any later ones are deleted, so only one wildcard entry remains;
        // non-string values are ignored.
        string? wildcardValueName = null;
        var obsoleteWildcardValues = new List<string>();

        foreach (var valueName in key.GetValueNames())
        {
            if (key.GetValue(valueName) is not string value)
            {
                continue;
            }

            if (ChromePolicyRule.ReadPattern(value) != "*")
            {
                continue;
            }

            if (wildcardValueName is null)
            {
                wildcardValueName = valueName;
            }
            else
            {
                obsoleteWildcardValues.Add(valueName);
            }
        }

        // When no wildcard rule exists, the new value gets the smallest free positive integer
        // name.
        wildcardValueName ??= NextValueName(key.GetValueNames());
        key.SetValue(wildcardValueName, rule, RegistryValueKind.String);

        foreach (var valueName in obsoleteWildcardValues)
        {
            key.DeleteValue(valueName, throwOnMissingValue: false);
        }
    }

    private static string NextValueName(IEnumerable<string> names)
    {
        // Non-numeric names map to 0, which the search never reaches because it starts at 1; for
        // names "1", "2" and "4" the result is "3".
        var occupied = names.Select(name => int.TryParse(name, out var value) ? value : 0).ToHashSet();
        var next = 1;

        while (occupied.Contains(next))
        {
            next++;
        }

        return next.ToString(CultureInfo.InvariantCulture);
    }

    private static string? FindChromePath()
    {
        string[] candidates =
        [
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Google",
                "Chrome",
                "Application",
                "chrome.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Google",
                "Chrome",
                "Application",
                "chrome.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Google",
                "Chrome",
                "Application",
                "chrome.exe")
        ];

        // Checks Program Files, then Program Files (x86), then the per-user local application data
        // folder, returning the first existing path or null.
        return candidates.FirstOrDefault(File.Exists);
    }

    private static void RefreshAndOpenChrome(string chromePath, Uri? destination)
    {
        // A running browser would not apply the new policy until refreshed, so it is asked to
        // reload platform policy, waiting up to ten seconds, before the new window opens.
        if (Process.GetProcessesByName("chrome").Length > 0)
        {
            using var refresh = Process.Start(CreateStartInfo(chromePath, "--refresh-platform-policy"));
            refresh?.WaitForExit(TimeSpan.FromSeconds(10));
        }

        var startInfo = CreateStartInfo(chromePath, "--new-window");
        if (destination is not null)
        {
            startInfo.ArgumentList.Add(destination.AbsoluteUri);
        }

        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("Chrome no se pudo iniciar.");
        }
    }

    private static ProcessStartInfo CreateStartInfo(string executable, params string[] arguments)
    {
        // Shell execution is off so the executable starts directly with the given argument list.
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }
}
