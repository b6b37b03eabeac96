/*
 * Turns an X.500 name into a CertificatePrincipal holding its common name, organization,
 * organizational unit and locality, each looked up by attribute OID.
 */
using System.Security.Cryptography.X509Certificates;
using GestorCertificados.Models;

namespace GestorCertificados.Services;

public static class DistinguishedNameParser
{
    private const string CommonNameOid = "2.5.4.3";
    private const string OrganizationOid = "2.5.4.10";
    private const string OrganizationalUnitOid = "2.5.4.11";
    private const string LocalityOid = "2.5.4.7";

    public static CertificatePrincipal ToPrincipal(X500DistinguishedName name)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var element in name.EnumerateRelativeDistinguishedNames())
        {
            // Multi-valued parts such as CN=a+O=b are skipped, and TryAdd keeps the first of
            // repeated attributes, so "OU=Ventas, OU=Norte" yields Ventas.
            if (!element.HasMultipleElements &&
                element.GetSingleElementType().Value is { } oid &&
                element.GetSingleElementValue() is { } value)
            {
                values.TryAdd(oid, value);
            }
        }

        // Any of the four attributes the name lacks comes back as null.
        return new CertificatePrincipal(
            values.GetValueOrDefault(CommonNameOid),
            values.GetValueOrDefault(OrganizationOid),
            values.GetValueOrDefault(OrganizationalUnitOid),
            values.GetValueOrDefault(LocalityOid));
    }
}
