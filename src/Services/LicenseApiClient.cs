/*
 * HTTP client for the licence service: activation and validation posts, the allowed certificate
 * issuers, the latest release and file downloads. Each instance builds its own HttpClient, whose
 * base address is read from GESTOR_CERTIFICADOS_API_URL at construction. The relative paths
 * resolve against that address, so it needs a trailing slash to keep its own path.
 */
using System.Net;
using System.Net.Http.Json;
using GestorCertificados.Models;

namespace GestorCertificados.Services;

public sealed class LicenseApiClient
{
    // The real address of the licence service is not in these files: set GESTOR_CERTIFICADOS_API_URL.
    private const string PlaceholderBaseAddress = "https://licencias.gestorcertificados.invalid/";

    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("GESTOR_CERTIFICADOS_API_URL") ?? PlaceholderBaseAddress)
    };

    public Task<LicenseStatus> ActivateAsync(string licenseKey, Guid installationId)
    {
        return PostLicenseAsync("licenses/activate", licenseKey, installationId);
    }

    public Task<LicenseStatus> ValidateAsync(string licenseKey, Guid installationId)
    {
        return PostLicenseAsync("licenses/validate", licenseKey, installationId);
    }

    public async Task<IReadOnlyList<string>> GetCertificateIssuersAsync()
    {
        // A JSON null body becomes an empty list.
        return await _httpClient.GetFromJsonAsync<List<string>>("certificate-issuers") ?? [];
    }

    public async Task<AppRelease?> GetLatestReleaseAsync()
    {
        using var response = await _httpClient.GetAsync("releases/latest");
        // A 404 means no release is published and gives null; any other error status throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AppRelease>();
    }

    public async Task DownloadAsync(Uri address, Stream destination)
    {
        // Completing at headers lets the body stream into destination instead of being buffered in
        // memory first.
        using var response = await _httpClient.GetAsync(address, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await response.Content.CopyToAsync(destination);
    }

    private async Task<LicenseStatus> PostLicenseAsync(string path, string licenseKey, Guid installationId)
    {
        // Web JSON defaults send licenseKey and installationId and bind the answer
        // case-insensitively, so {active, reason} fills LicenseStatus with ValidUntil left null.
        using var response = await _httpClient.PostAsJsonAsync(path, new { licenseKey, installationId });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LicenseStatus>()
            ?? throw new HttpRequestException("El servicio de licencias no envió ninguna respuesta.");
    }
}
