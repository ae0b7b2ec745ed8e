using System.Security.Cryptography.X509Certificates;

namespace DalsaVio.Launcher.Services;

/// <summary>One entry of the trusted-publisher allow-list used by AutoUpdateService.
/// Organization is optional — when present it must match the signer's O= too.</summary>
public sealed record TrustedPublisher(string CommonName, string? Organization);

/// <summary>Outcome of an Authenticode check. SignerSubject/SignerCommonName/
/// SignerOrganization are populated even when validation fails, as long as the file was signed at all.</summary>
public sealed record AuthenticodeResult(
    bool IsSignatureValid,
    string? SignerSubject,
    string? SignerCommonName,
    string? SignerOrganization,
    string? Error
)
{
    /// <summary>
    /// The signer is optional so a failure can still report who signed the file, when that can be
    /// read.
    /// </summary>
    public static AuthenticodeResult Fail(string error, X509Certificate2? signer = null) =>
        new(false, signer?.Subject, GetRdn(signer, "CN"), GetRdn(signer, "O"), error);

    // Pull a single value out of the cert's Subject.
    internal static string? GetRdn(X509Certificate2? cert, string oidFriendlyName)
    {
        if (cert is null) return null;
        // Only CN and O are supported; any other name throws rather than quietly returning null.
        var oid = oidFriendlyName switch
        {
            "CN" => "2.5.4.3",
            "O" => "2.5.4.10",
            _ => throw new ArgumentOutOfRangeException(nameof(oidFriendlyName))
        };
        // The first matching RDN wins, so a subject with several CN or O values yields only the
        // first.
        foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            // A multi-valued RDN makes GetSingleElementType throw, and nothing here catches that.
            if (rdn.GetSingleElementType().Value == oid) return rdn.GetSingleElementValue();
        }
        return null;
    }
}
