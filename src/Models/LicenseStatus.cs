/*
 * A licence service answer: active or not, end date and optional reason.
 */
namespace GestorCertificados.Models;

public sealed record LicenseStatus(bool Active, DateTimeOffset? ValidUntil, string? Reason);
