namespace GestorCertificados.Services;

public static class CertificatePlatformServiceFactory
{
    /// <summary>
    /// Always returns the Windows service, whatever platform this runs on.
    /// </summary>
    public static ICertificatePlatformService Create()
    {
        // Off Windows the service runs on the registry and Chrome stand-ins (see README).
#pragma warning disable CA1416
        return new WindowsCertificatePlatformService();
#pragma warning restore CA1416
    }
}
