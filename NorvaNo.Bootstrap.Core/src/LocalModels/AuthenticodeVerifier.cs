/*
 * Checks a file's embedded Authenticode signature through WinVerifyTrust, then requires the leaf
 * signing certificate's organizationName to exactly match a string the caller supplies.
 * VerifySignedFile validates the arguments and rejects non-Windows hosts and missing files. It
 * also turns any exception into a failed AuthenticodeResult, while VerifyWindows does the native
 * work. That native work opens trust state with a verify call, walks from the state handle to the
 * first signer and the first certificate in its chain, then reads that certificate's subject. It
 * finally closes the state with a second WinVerifyTrust call on the same WINTRUST_DATA.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// IsValid is true only on the full success path, and Error is null only there; SignerSubject and
/// SignerOrganization are filled once a leaf certificate was read, including on an organization
/// mismatch.
/// </summary>
public sealed record AuthenticodeResult(
    bool IsValid,
    string? SignerSubject,
    string? SignerOrganization,
    string? Error);

/// <summary>
/// Verifies Authenticode signatures on arbitrary files and extracts the signer's
/// organization. Used by the runtime download/install chain to confirm that Node.js
/// and PowerShell themselves were signed by their true publishers before we launch
/// them — the winget/Get-AuthenticodeSignature pattern the setup already uses at its
/// own tier is applied one level deeper here, so a supply-chain substitution of
/// the runtime installer is caught the same way a forged .cat would be.
///
/// Windows-only (WinTrust P/Invoke). Callers should guard with
/// RuntimeInformation.IsOSPlatform(OSPlatform.Windows) and treat a non-Windows
/// caller as "unverifiable", not as "valid".
/// </summary>
internal static class AuthenticodeVerifier
{
    // OID 2.5.4.10 — the relative distinguished name for "organizationName" in an X.500 subject.
    private const string OrganizationOid = "2.5.4.10";

    /// <summary>
    /// Verifies that <paramref name="filePath"/> carries a valid Authenticode signature chaining to
    /// a trusted root, and that the signer's organization equals <paramref name="requiredOrganization"/>.
    /// </summary>
    /// <param name="filePath">The file whose embedded signature to verify (e.g. installer.exe, node.msi).</param>
    /// <param name="requiredOrganization">
    /// The exact RDN 2.5.4.10 (organizationName) string the signing certificate must carry
    /// (OpenJS Foundation, or the PowerShell team).
    /// </param>
    public static AuthenticodeResult VerifySignedFile(string filePath, string requiredOrganization)
    {
        // Null, empty or whitespace-only arguments throw instead of returning a result, so these
        // two checks are the only failures a caller sees as exceptions.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(requiredOrganization);

        // OperatingSystem.IsWindows is the guard the platform analyzer recognises for the
        // SupportedOSPlatform attribute on VerifyWindows, so the call below compiles without a
        // platform warning.
        if (!OperatingSystem.IsWindows())
        {
            return new AuthenticodeResult(false, null, null,
                "Authenticode verification is only available on Windows.");
        }

        // An early existence check gives a readable message instead of a bare WinVerifyTrust error
        // code.
        if (!File.Exists(filePath))
        {
            return new AuthenticodeResult(false, null, null, $"File not found: {filePath}");
        }

        try
        {
            // Exceptions from marshalling, the native calls or certificate parsing inside
            // VerifyWindows become a failed result carrying the exception message.
            return VerifyWindows(filePath, requiredOrganization);
        }
        catch (Exception ex)
        {
            return new AuthenticodeResult(false, null, null, $"Authenticode verification failed: {ex.Message}");
        }
    }

    [SupportedOSPlatform("windows")]
    private static AuthenticodeResult VerifyWindows(string filePath, string requiredOrganization)
    {
        // The same action GUID must be passed to both the verify call and the closing call in the
        // finally block.
        var actionId = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;

        // File info struct.
        var fileInfo = new NativeMethods.WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        // Unmanaged memory holds the file info because WINTRUST_DATA refers to it only by pointer;
        // the block is freed in the finally block.
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>());
        // WTD_STATEACTION_VERIFY makes WinVerifyTrust keep its state in hWVTStateData after
        // returning, which the helper calls below read and the later CLOSE call releases. The
        // provider flags combine to 0x80 | 0x1000 = 0x1080.
        var data = new NativeMethods.WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
            dwUIChoice = NativeMethods.WTD_UI_NONE,
            fdwRevocationChecks = NativeMethods.WTD_REVOKE_NONE,
            dwUnionChoice = NativeMethods.WTD_CHOICE_FILE,
            pFile = fileInfoPtr,
            dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY,
            dwProvFlags = NativeMethods.WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT |
                          NativeMethods.WTD_CACHE_ONLY_URL_RETRIEVAL
        };

        try
        {
            // fDeleteOld is false because the block was just allocated and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);

            // Zero means the signature and its chain were accepted; any other value is reported as
            // eight hex digits, for example hr = -1 prints as 0xFFFFFFFF.
            int hr = NativeMethods.WinVerifyTrust(
                NativeMethods.InvalidHandleValue,
                actionId,
                ref data);

            if (hr != 0)
            {
                return new AuthenticodeResult(false, null, null,
                    $"WinVerifyTrust rejected the signature (0x{hr:X8}).");
            }

            // Walk the provider state to reach the leaf signing certificate.
            IntPtr provData = NativeMethods.WTHelperProvDataFromStateData(data.hWVTStateData);
            // Each helper below can return a null pointer, and every null or empty case ends in a
            // failed result before any structure is read from that pointer.
            if (provData == IntPtr.Zero)
            {
                return new AuthenticodeResult(false, null, null,
                    "Signature valid but provider state data was unavailable.");
            }

            // Index 0 with fCounterSigner false selects the primary signer rather than one of its
            // countersigners.
            IntPtr signer = NativeMethods.WTHelperGetProvSignerFromChain(
                provData,
                idxSigner: 0,
                fCounterSigner: false,
                idxCounterSigner: 0);
            if (signer == IntPtr.Zero)
            {
                return new AuthenticodeResult(false, null, null,
                    "Signature valid but no signer was present in the chain.");
            }

            // PtrToStructure reads the native signer into a managed value, so
            // CRYPT_PROVIDER_SGNR's field order must match the native layout for csCertChain and
            // pasCertChain to land on the right bytes.
            var signerData = Marshal.PtrToStructure<NativeMethods.CRYPT_PROVIDER_SGNR>(signer);
            if (signerData.csCertChain == 0 || signerData.pasCertChain == IntPtr.Zero)
            {
                return new AuthenticodeResult(false, null, null,
                    "Signature valid but the signer certificate chain was empty.");
            }

            // Only the first element of the certificate array is read, and the code treats it as
            // the leaf certificate.
            var chain = Marshal.PtrToStructure<NativeMethods.CRYPT_PROVIDER_CERT>(signerData.pasCertChain);
            if (chain.pCert == IntPtr.Zero)
            {
                return new AuthenticodeResult(false, null, null,
                    "Signature valid but the leaf certificate context was null.");
            }

            // The using declaration disposes the certificate at the end of the try block, so it is
            // released before the finally block closes the trust state.
            using var certificate = new X509Certificate2(chain.pCert);
            string subject = certificate.Subject;
            string? organization = ExtractOrganization(certificate);

            // The comparison is ordinal, so case and spacing must match exactly; a null
            // organization never equals the non-blank required value and is shown as '(none)' in
            // the message.
            if (!string.Equals(organization, requiredOrganization, StringComparison.Ordinal))
            {
                return new AuthenticodeResult(false, subject, organization,
                    $"Signature is valid but the signer organization is " +
                    $"'{organization ?? "(none)"}', expected '{requiredOrganization}'.");
            }

            return new AuthenticodeResult(true, subject, organization, null);
        }
        finally
        {
            // Always release trust state and native memory.
            data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
            // Switching to CLOSE and calling again with the same data releases the state handle
            // the verify call opened; this runs on every exit, including the early return after a
            // rejected signature.
            NativeMethods.WinVerifyTrust(
                NativeMethods.InvalidHandleValue,
                actionId,
                ref data);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? ExtractOrganization(X509Certificate2 certificate)
    {
        // RDNs are scanned in subject order and the first single-valued organizationName wins;
        // multi-valued RDNs are skipped, so an organization held only inside one yields null.
        foreach (X500RelativeDistinguishedName rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            if (rdn.HasMultipleElements)
            {
                continue;
            }

            Oid? single = rdn.GetSingleElementType();
            if (single?.Value == OrganizationOid)
            {
                return rdn.GetSingleElementValue();
            }
        }

        return null;
    }

    /// <summary>
    /// These layouts are sequential and mirror the native declarations; each cbStruct is filled
    /// from Marshal.SizeOf so the native side receives the size of the structure it is given.
    /// </summary>
    private static class NativeMethods
    {
        // WTD constants
        internal const uint WTD_UI_NONE = 2;
        internal const uint WTD_REVOKE_NONE = 0;
        internal const uint WTD_CHOICE_FILE = 1;
        internal const uint WTD_STATEACTION_VERIFY = 1;
        internal const uint WTD_STATEACTION_CLOSE = 2;
        internal const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;
        /// <summary>
        /// 0x00000080 &lt;&lt; 5 evaluates to 0x00001000.
        /// </summary>
        internal const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00000080 << 5;

        internal static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// -1 is INVALID_HANDLE_VALUE; passed as the window handle together with WTD_UI_NONE, no
        /// trust dialog is shown.
        /// </summary>
        internal static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// LPStruct marshalling passes the Guid by pointer, which is how the native action-ID
        /// parameter receives it.
        /// </summary>
        [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            ref WINTRUST_DATA pWVTData);

        [DllImport("wintrust.dll")]
        internal static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        [DllImport("wintrust.dll")]
        internal static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner,
            [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            /// <summary>
            /// With the Unicode charset, LPWStr marshals the path as a pointer to a null-terminated
            /// UTF-16 string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_PROVIDER_SGNR
        {
            public uint cbStruct;
            /// <summary>
            /// FILETIME is two 32-bit fields, which keeps csCertChain and pasCertChain at the
            /// offsets the native structure uses.
            /// </summary>
            public System.Runtime.InteropServices.ComTypes.FILETIME sftVerifyAsOf;
            public uint csCertChain;
            public IntPtr pasCertChain;
            public uint dwSignerType;
            public IntPtr psSigner;
            public uint dwError;
            public uint csCounterSigners;
            public IntPtr pasCounterSigners;
            public IntPtr pChainContext;
        }

        /// <summary>
        /// Only the first two fields are declared because just pCert is read, and PtrToStructure
        /// reads no further than this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_PROVIDER_CERT
        {
            public uint cbStruct;
            public IntPtr pCert;
        }
    }
}
