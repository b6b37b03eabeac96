/*
 * Plain settings model holding an installation identifier, license state with its validation
 * timestamps, certificate issuer names and labelled URL shortcuts; both lists start empty rather
 * than null.
 */
namespace GestorCertificados.Models;

public sealed class AppSettings
{
    public const string DefaultShortcutUrl =
        "https://www.agenciatributaria.gob.es/AEAT.sede/procedimientoini/ZN01.shtml";

    public Guid InstallationId { get; set; }

    public string? LicenseKey { get; set; }

    public bool LegacyLicensePendingActivation { get; set; }

    public bool LegacyImportCompleted { get; set; }

    public DateTimeOffset? LastLicenseValidationAt { get; set; }

    public DateTimeOffset? LicenseValidUntil { get; set; }

    public List<string> CertificateIssuers { get; set; } = [];

    public List<ShortcutItem> Shortcuts { get; set; } = [];
}

public sealed class ShortcutItem
{
    public string Label { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Creates a separate instance with the same label and URL, so edits to the copy leave this one
    /// unchanged.
    /// </summary>
    public ShortcutItem Copy()
    {
        return new ShortcutItem
        {
            Label = Label,
            Url = Url
        };
    }
}
