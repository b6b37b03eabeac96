// Stand-in for the licence service of Gestor de Certificados, whose real address and code are not
// in this project. It refuses every activation and validation: no key passes it. It serves the
// allowed certificate issuers from a file (setting IssuersFile, default issuers.txt beside it)
// and the releases from a folder (setting ReleasesFolder) of GestorCertificados-<version>.<ext> files.
using System.Security.Cryptography;

LicenseServiceApp.Create(args).Run();

public static class LicenseServiceApp
{
    private const string RefusalReason = "Este servicio de pruebas no activa ni valida ninguna licencia.";

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var issuersFile = app.Configuration["IssuersFile"] ?? Path.Combine(AppContext.BaseDirectory, "issuers.txt");
        var releasesFolder = app.Configuration["ReleasesFolder"] is { } folder ? Path.GetFullPath(folder) : null;

        app.MapPost("/licenses/activate", () => new { active = false, reason = RefusalReason });
        app.MapPost("/licenses/validate", () => new { active = false, reason = RefusalReason });
        app.MapGet("/certificate-issuers", () => File.ReadAllLines(issuersFile)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0));

        app.MapGet("/releases/latest", (HttpRequest request) =>
        {
            var latest = FindReleases(releasesFolder).OrderByDescending(release => release.Version).FirstOrDefault();
            if (latest.Path is null)
            {
                return Results.NotFound();
            }

            var fileName = Path.GetFileName(latest.Path);
            return Results.Ok(new
            {
                version = latest.Version.ToString(),
                downloadUrl = $"{request.Scheme}://{request.Host}/releases/files/{Uri.EscapeDataString(fileName)}",
                sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(latest.Path)))
            });
        });

        app.MapGet("/releases/files/{fileName}", (string fileName) =>
            FindReleases(releasesFolder).FirstOrDefault(release => Path.GetFileName(release.Path) == fileName).Path is { } path
                ? Results.File(path, "application/octet-stream")
                : Results.NotFound());

        return app;
    }

    private static IEnumerable<(string Path, Version Version)> FindReleases(string? folder)
    {
        if (folder is null || !Directory.Exists(folder))
        {
            yield break;
        }

        foreach (var path in Directory.EnumerateFiles(folder, "GestorCertificados-*.*"))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            if (Version.TryParse(name["GestorCertificados-".Length..], out var version))
            {
                yield return (path, version);
            }
        }
    }
}
