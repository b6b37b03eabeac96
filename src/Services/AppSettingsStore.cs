/*
 * Keeps AppSettings as indented JSON in settings.json under the user's application-data folder,
 * using web JSON defaults. LoadAsync falls back to defaults with one Agencia Tributaria shortcut
 * when the file is missing or holds null. The first time it loads, it gives the installation a
 * fixed id and saves it at once, so every later load returns that same id.
 */
using System.Text.Json;
using GestorCertificados.Models;

namespace GestorCertificados.Services;

public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "GestorCertificados",
        "settings.json");

    public async Task<AppSettings> LoadAsync()
    {
        AppSettings? settings = null;
        if (File.Exists(SettingsPath))
        {
            // This stream lives only inside the if block, so the file is closed before SaveAsync
            // below recreates it.
            await using var stream = File.OpenRead(SettingsPath);
            settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions);
        }

        settings ??= new AppSettings
        {
            Shortcuts = [new ShortcutItem { Label = "Agencia Tributaria", Url = AppSettings.DefaultShortcutUrl }]
        };

        if (settings.InstallationId == Guid.Empty)
        {
            settings.InstallationId = Guid.NewGuid();
            await SaveAsync(settings);
        }

        return settings;
    }

    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        await using var stream = File.Create(SettingsPath);
        await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions);
    }
}
