/*
 * Carries old settings from HKCU\Software\GestorCertificados in the registry into AppSettings.
 * Read returns null when that key is absent. Otherwise it collects the LicenseKey string and, from
 * the Shortcuts subkey, one shortcut per value, with the value name as label and string data as
 * URL. Merge then folds that result into the current settings.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using GestorCertificados.Models;

namespace GestorCertificados.Services;

public sealed record LegacyWindowsSettings(string? LicenseKey, IReadOnlyList<ShortcutItem> Shortcuts);

public sealed class LegacyWindowsSettingsImporter
{
    private const string SettingsPath = @"Software\GestorCertificados";

    [SupportedOSPlatform("windows")]
    public LegacyWindowsSettings? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(SettingsPath);
        if (key is null)
        {
            return null;
        }

        var shortcuts = new List<ShortcutItem>();
        using var shortcutsKey = key.OpenSubKey("Shortcuts");
        foreach (var label in shortcutsKey?.GetValueNames() ?? [])
        {
            if (shortcutsKey!.GetValue(label) is string url)
            {
                shortcuts.Add(new ShortcutItem { Label = label, Url = url });
            }
        }

        return new LegacyWindowsSettings(key.GetValue("LicenseKey") as string, shortcuts);
    }

    public static void Merge(AppSettings settings, LegacyWindowsSettings legacySettings)
    {
        // A legacy key is taken only when no key is set yet, and the flag makes startup send it
        // for activation instead of validation.
        if (string.IsNullOrWhiteSpace(settings.LicenseKey) && !string.IsNullOrWhiteSpace(legacySettings.LicenseKey))
        {
            settings.LicenseKey = legacySettings.LicenseKey.Trim();
            settings.LegacyLicensePendingActivation = true;
        }

        foreach (var shortcut in legacySettings.Shortcuts)
        {
            // A shortcut is skipped when its URL is already present, ignoring case.
            if (!settings.Shortcuts.Any(item => string.Equals(item.Url, shortcut.Url, StringComparison.OrdinalIgnoreCase)))
            {
                settings.Shortcuts.Add(shortcut.Copy());
            }
        }
    }
}
