/*
 * A published release: its version text, download address and expected SHA-256 hex digest.
 */
namespace GestorCertificados.Models;

public sealed record AppRelease(string Version, Uri DownloadUrl, string Sha256);
