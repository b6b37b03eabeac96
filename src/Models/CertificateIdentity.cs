/*
 * Models a certificate as its subject and issuer name parts plus an expiry, and derives from them
 * the text used for display, filtering and browser certificate selection.
 */
namespace GestorCertificados.Models;

public sealed record CertificatePrincipal(
    string? CommonName,
    string? Organization,
    string? OrganizationalUnit,
    string? Locality)
{
    /// <summary>
    /// Keeps only non-blank parts, trimmed, under the attribute keys CN, L, O and OU; a subject
    /// whose only part is CommonName " X " gives a single entry CN = "X", and one with no parts
    /// gives an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToChromeFields()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        Add(result, "CN", CommonName);
        Add(result, "L", Locality);
        Add(result, "O", Organization);
        Add(result, "OU", OrganizationalUnit);
        return result;
    }

    private static void Add(
        IDictionary<string, string> target,
        string key,
        string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[key] = value.Trim();
        }
    }
}

public sealed record CertificateIdentity(
    string Id,
    CertificatePrincipal Subject,
    CertificatePrincipal Issuer,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Falls back only when CommonName is null; an empty or blank name is returned as it is.
    /// </summary>
    public string DisplayName => Subject.CommonName ?? "Certificado sin nombre";

    public string Organization => Subject.Organization ?? "Sin organización";

    public string IssuerName => Issuer.CommonName ?? Issuer.Organization ?? "Emisor desconocido";

    public string IssuerSearchText => string.Join(
        ' ',
        new[]
            {
                Issuer.CommonName,
                Issuer.Organization,
                Issuer.OrganizationalUnit,
                Issuer.Locality
            }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

    public string ExpirationText => $"Caduca el {ExpiresAt.LocalDateTime:d MMM yyyy}";

    /// <summary>
    /// Joins the display fields, subject unit and locality, and Id with single spaces, skipping
    /// null or blank values so no double spaces appear.
    /// </summary>
    public string SearchText => string.Join(
        ' ',
        new[]
            {
                DisplayName,
                Organization,
                IssuerName,
                Subject.OrganizationalUnit,
                Subject.Locality,
                Id
            }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
}
