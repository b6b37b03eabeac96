/*
 * Builds and reads rules in the JSON shape of Chrome's AutoSelectCertificateForUrls policy, which
 * is a URL pattern plus a filter on the certificate's subject and issuer.
 */
using System.Text.Json;
using GestorCertificados.Models;

namespace GestorCertificados.Services;

public static class ChromePolicyRule
{
    public static string Create(CertificateIdentity identity)
    {
        // The "*" pattern makes the rule apply to every site.
        return JsonSerializer.Serialize(new
        {
            pattern = "*",
            filter = new
            {
                SUBJECT = identity.Subject.ToChromeFields(),
                ISSUER = identity.Issuer.ToChromeFields()
            }
        });
    }

    public static string? ReadPattern(string value)
    {
        // Text that is not JSON, is not an object, or lacks a string pattern gives null.
        try
        {
            using var document = JsonDocument.Parse(value);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("pattern", out var pattern) &&
                pattern.ValueKind == JsonValueKind.String
                    ? pattern.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
