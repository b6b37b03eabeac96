/*
 * Platform boundary for the UI: a platform name, the list of certificate identities, and applying
 * an identity to Chrome while opening it, optionally at an address.
 */
using GestorCertificados.Models;

namespace GestorCertificados.Services;

public interface ICertificatePlatformService
{
    string PlatformName { get; }

    Task<IReadOnlyList<CertificateIdentity>> LoadIdentitiesAsync(CancellationToken cancellationToken = default);

    Task ApplyAndOpenChromeAsync(
        CertificateIdentity identity,
        Uri? destination,
        CancellationToken cancellationToken = default);
}
