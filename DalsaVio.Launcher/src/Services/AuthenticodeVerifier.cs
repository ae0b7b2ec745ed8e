/*
 * Runs the Windows Authenticode check on a file and reports who signed it. Verify calls
 * WinVerifyTrustFile for a status code, then separately reads the signer certificate, so a failed
 * result can still name the signer. Failure codes become readable messages through
 * DescribeTrustError. IsTrustedPublisher then compares a valid result against an allow-list of
 * publisher names.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DalsaVio.Launcher.Services;

/// <summary>Checks a file's embedded Authenticode signature with WinVerifyTrust — the same check Explorer's properties page runs ("Digital Signatures" tab).</summary>
public static class AuthenticodeVerifier
{
    // WinVerifyTrust requires action GUID WINTRUST_ACTION_GENERIC_VERIFY_V2 exactly.
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Sequential layout mirrors the native struct, so field order must not change; cbStruct
    /// carries its marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;       // HANDLE
        public IntPtr pgKnownSubject; // GUID*, left NULL
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile; // WINTRUST_FILE_INFO*
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Native WinTrust values; they are combined in WinVerifyTrustFile to ask for no UI, a file
    /// subject, and revocation checks over the whole chain.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_CHAIN = 0x00000040;
    private const uint WTD_DISABLE_MD2_MD4 = 0x00002000;

    /// <summary>
    /// Passing INVALID_HANDLE_VALUE as the window handle tells WinVerifyTrust there is no
    /// interactive user.
    /// </summary>
    private static readonly IntPtr InvalidHandleValue = new(-1);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
        ref WINTRUST_DATA pWVTData);

    public static AuthenticodeResult Verify(string filePath)
    {
        var status = WinVerifyTrustFile(filePath);

        // Independent of WinVerifyTrust's own policy: try to read who signed this,
        // so a failure still tells the caller which key produced the signature.
        X509Certificate2? signer = null;
        try
        {
            // This only extracts the certificate from the signature and does not validate it, so
            // it can succeed even when status is non-zero.
            signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
        }
        catch (CryptographicException)
        {
            // not signed, or unreadable - fine, signer stays null.
        }

        // Any non-zero status is a failure; the signer is passed along so the message can still
        // say which certificate signed the file.
        if (status != 0)
            return AuthenticodeResult.Fail(DescribeTrustError(status), signer);

        // Status was zero but the certificate could not be read, so there is no signer to report.
        if (signer is null)
            return AuthenticodeResult.Fail("The signature could not be read.");

        return new AuthenticodeResult(
            IsSignatureValid: true,
            SignerSubject: signer.Subject,
            SignerCommonName: AuthenticodeResult.GetRdn(signer, "CN"),
            SignerOrganization: AuthenticodeResult.GetRdn(signer, "O"),
            Error: null);
    }

    /// <summary>
    /// An invalid signature or an empty list gives false. Names are compared exactly and
    /// case-sensitively. For example, the entry ("Acme", null) matches any O= value, but ("Acme",
    /// "Acme Ltd") also needs O=Acme Ltd.
    /// </summary>
    public static bool IsTrustedPublisher(AuthenticodeResult result, IEnumerable<TrustedPublisher> allowed) =>
        result.IsSignatureValid && allowed.Any(p =>
            string.Equals(p.CommonName, result.SignerCommonName, StringComparison.Ordinal) &&
            (p.Organization is null || string.Equals(p.Organization, result.SignerOrganization, StringComparison.Ordinal)));

    private static string DescribeTrustError(int status)
    {
        // The cast to uint lets the hex HRESULT literals be compared directly; unknown codes are
        // shown as eight hex digits.
        switch ((uint)status)
        {
            case 0x800B0100: return "The file is not signed.";
            case 0x80096010: return "The file was modified after it was signed.";
            case 0x800B0109: return "The signing certificate is not from a trusted authority.";
            case 0x800B010C: return "The signing certificate has been revoked.";
            case 0x80092012: // CRYPT_E_NO_REVOCATION_CHECK
            case 0x80092013: // CRYPT_E_REVOCATION_OFFLINE
                return "The certificate's revocation status could not be checked (are you offline?).";
            case 0x800B0101: return "The signing certificate has expired.";
            case 0x800B0111: return "The publisher of this file is explicitly distrusted on this PC.";
            case 0x80096019: return "The certificate is not allowed to sign code.";
            default: return $"The signature is not valid (WinVerifyTrust 0x{(uint)status:X8}).";
        }
    }

    /// <summary>
    /// Returns WinVerifyTrust's raw result, where 0 means trusted. The path string and the
    /// file-info block live in unmanaged memory and are freed in finally.
    /// </summary>
    private static int WinVerifyTrustFile(string filePath)
    {
        var pathPtr = Marshal.StringToCoTaskMemUni(filePath);
        var fileInfoPtr = IntPtr.Zero;
        try
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = pathPtr,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };
            // WINTRUST_DATA holds only a pointer to the file info, so a native copy is made and
            // kept alive until both calls finish.
            fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_DISABLE_MD2_MD4 | WTD_REVOCATION_CHECK_CHAIN
            };

            var status = WinVerifyTrust(InvalidHandleValue, WintrustActionGenericVerifyV2, ref data);

            // The close call releases the state that the verify call left in hWVTStateData. It
            // runs on failure too, and its own result is ignored.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(InvalidHandleValue, WintrustActionGenericVerifyV2, ref data);

            return status;
        }
        finally
        {
            // fileInfoPtr is still zero if the allocation was never reached, so it is freed only
            // when set.
            if (fileInfoPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(fileInfoPtr);
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }
}
