namespace ScreenAssist.Agent.Core;

/// Güncelleme bildirimindeki paket bilgileri.
public sealed record UpdateManifest(string Version, string Sha256, long Size, string? MinimumVersion);
