/*
 * Checks a file in two stages and trusts it only if both pass. First, the certificate taken from
 * the file's embedded signature must have a thumbprint equal to the pinned value. Second,
 * WinVerifyTrust must accept the signature, with no UI and no revocation check. A blank pin, an
 * unsigned file, a different certificate or a nonzero WinVerifyTrust result all give false.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ScreenAssist.Agent.Core;

/// WinTrust ile Authenticode doğrulama (WINTRUST_ACTION_GENERIC_VERIFY_V2) ve sertifika parmak izi karşılaştırması.
public sealed class AuthenticodeVerifier : ISignatureVerifier
{
    public bool IsTrusted(string filePath, string pinnedThumbprint)
    {
        // With no pin, nothing counts as trusted, so callers can never skip pinning by passing an
        // empty value.
        if (string.IsNullOrWhiteSpace(pinnedThumbprint)) return false;
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            // The thumbprint is hex, so spaces are removed and case is ignored: "AB 12 CD" matches
            // "ab12cd".
            if (!string.Equals(cert.Thumbprint, pinnedThumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                return false;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false; // imzasız dosya
        }
        // A matching thumbprint only shows which certificate is embedded. WinVerifyTrust also
        // checks that the file content still matches that signature.
        return WinVerifyTrust(filePath);
    }

    private static bool WinVerifyTrust(string path)
    {
        var info = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };
        // The file info is copied to unmanaged memory because WinTrustData refers to it by
        // pointer; finally frees it, with its copy of the path, on every path.
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // The false flag means no earlier contents are freed, which matters because the
            // freshly allocated block holds garbage.
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,                    // NONE
                fdwRevocationChecks = 0,           // NONE
                dwUnionChoice = 1,                 // FILE
                pFile = infoPtr,
                dwStateAction = 0,
                dwProvFlags = 0x00000010,          // REVOCATION_CHECK_NONE
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // Only a zero result means trusted; any error code becomes false. With dwStateAction
            // 0, no state handle is kept that would need closing.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally { Marshal.DestroyStructure<WinTrustFileInfo>(infoPtr); Marshal.FreeHGlobal(infoPtr); }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Field order and types must follow the native structure exactly, because cbStruct tells
    /// WinVerifyTrust how much of it to read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData;
        public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice;
        public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData;
        public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// The path is marshalled as a pointer to a UTF-16 string, which StructureToPtr allocates and
    /// DestroyStructure frees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile; public IntPtr pgKnownSubject;
    }
}
