namespace ScreenAssist.Agent.Core;

/// <summary>Paket imzası doğrulayıcı; dosyadaki sertifikanın parmak izi sabitlenmiş değerle eşleşmeli.</summary>
public interface ISignatureVerifier
{
    /// <summary>
    /// Returns true only when the file's certificate matches pinnedThumbprint.
    /// </summary>
    bool IsTrusted(string filePath, string pinnedThumbprint);
}
