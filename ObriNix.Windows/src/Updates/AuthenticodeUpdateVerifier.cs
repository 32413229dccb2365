/*
 * Decides whether a Windows installer may be accepted by reading its Authenticode signer
 * certificate and asking WinVerifyTrust for the signature status. RequireAllowedSigner reads the
 * certificate, normalizes its thumbprint and verifies the embedded signature. It then passes all
 * three to IsSignerAllowed and throws on rejection. VerifyEmbeddedSignature puts the file info in
 * unmanaged memory that WinTrustData frees on dispose.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ObriNix.Windows.Updates;

public static class AuthenticodeUpdateVerifier
{
    public const string LegacySignerThumbprint = "36C9F1D5F1EC01B8B111C8789AE551F55E4931BF";
    public const string CurrentSignerThumbprint = "459F28942F28FE821CC8913877F3050CFB0DECC1";
    public const string PublicSignerSubject = "";

    /// <summary>
    /// Returns normally only on acceptance. An unsigned file fails in ReadSignerCertificate before
    /// WinVerifyTrust runs.
    /// </summary>
    public static void RequireAllowedSigner(string path)
    {
        using var certificate = ReadSignerCertificate(path);
        var thumbprint = NormalizeThumbprint(certificate.Thumbprint);
        var trustStatus = VerifyEmbeddedSignature(path);
        if (!IsSignerAllowed(thumbprint, certificate.Subject, trustStatus, PublicSignerSubject))
        {
            throw new InvalidOperationException($"Windows installer signer is not trusted by TunFox: {certificate.Subject} [{thumbprint}], WinTrust=0x{trustStatus:X8}.");
        }
    }

    /// <summary>
    /// A listed thumbprint passes with status zero or one of the extra codes below. Any other
    /// signer needs status exactly zero and a trimmed, case-insensitive subject match against a
    /// non-blank publicSignerSubject. For example, "ab cd" normalizes to "ABCD" before lookup.
    /// </summary>
    public static bool IsSignerAllowed(string thumbprint, string subject, int trustStatus, string publicSignerSubject)
    {
        var normalizedThumbprint = NormalizeThumbprint(thumbprint);
        if (AllowedSignerThumbprints.Contains(normalizedThumbprint))
        {
            return IsAcceptableLegacySignatureStatus(trustStatus);
        }

        return trustStatus == 0 &&
               !string.IsNullOrWhiteSpace(publicSignerSubject) &&
               string.Equals(subject?.Trim(), publicSignerSubject.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any failure from CreateFromSignedFile becomes one InvalidOperationException. The
    /// intermediate certificate is disposed after being copied, and the caller owns the returned
    /// one.
    /// </summary>
    private static X509Certificate2 ReadSignerCertificate(string path)
    {
        try
        {
            using var certificate = X509Certificate.CreateFromSignedFile(path);
            return new X509Certificate2(certificate);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Windows installer has no readable Authenticode signer.", ex);
        }
    }

    /// <summary>
    /// Null becomes empty, which matches no listed thumbprint.
    /// </summary>
    private static string NormalizeThumbprint(string? thumbprint) =>
        (thumbprint ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();

    /// <summary>
    /// Returns the raw WinVerifyTrust status, where zero means the signature verified.
    /// </summary>
    public static int VerifyEmbeddedSignature(string path)
    {
        var fileInfo = new WinTrustFileInfo(path);
        using var winTrustData = new WinTrustData(fileInfo);
        var action = WinTrustActionGenericVerifyV2;
        return WinVerifyTrust(IntPtr.Zero, ref action, winTrustData);
    }

    private static bool IsAcceptableLegacySignatureStatus(int status) =>
        status == 0 ||
        status == unchecked((int)0x800B0109) ||
        status == unchecked((int)0x800B010A) ||
        status == unchecked((int)0x800B0004);

    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private static readonly HashSet<string> AllowedSignerThumbprints = new(StringComparer.OrdinalIgnoreCase)
    {
        LegacySignerThumbprint,
        CurrentSignerThumbprint
    };

    /// <summary>
    /// Sequential field order must mirror the native file-info structure that WinVerifyTrust reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustFileInfo
    {
        public uint StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>();
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public IntPtr FileHandle = IntPtr.Zero;
        public IntPtr KnownSubject = IntPtr.Zero;

        /// <summary>
        /// WinVerifyTrust receives an absolute path, so a relative path resolves against the
        /// current directory.
        /// </summary>
        public WinTrustFileInfo(string path) => FilePath = Path.GetFullPath(path);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustData : IDisposable
    {
        public uint StructSize = (uint)Marshal.SizeOf<WinTrustData>();
        public IntPtr PolicyCallbackData = IntPtr.Zero;
        public IntPtr SipClientData = IntPtr.Zero;
        public uint UIChoice = 2; // WTD_UI_NONE
        public uint RevocationChecks = 0; // WTD_REVOKE_NONE
        public uint UnionChoice = 1; // WTD_CHOICE_FILE
        public IntPtr FileInfoPointer;
        public uint StateAction = 0;
        public IntPtr StateData = IntPtr.Zero;
        public IntPtr URLReference = IntPtr.Zero;
        public uint ProviderFlags = 0x00001000; // WTD_CACHE_ONLY_URL_RETRIEVAL
        public uint UIContext = 0;

        public WinTrustData(WinTrustFileInfo fileInfo)
        {
            // StructureToPtr writes a native copy of the path string into this block. Dispose must
            // call DestroyStructure before FreeCoTaskMem to release that copy.
            FileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, FileInfoPointer, false);
        }

        public void Dispose()
        {
            // Clearing the pointer afterwards makes a second Dispose do nothing.
            if (FileInfoPointer == IntPtr.Zero)
            {
                return;
            }

            Marshal.DestroyStructure<WinTrustFileInfo>(FileInfoPointer);
            Marshal.FreeCoTaskMem(FileInfoPointer);
            FileInfoPointer = IntPtr.Zero;
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, [In] WinTrustData data);
}
