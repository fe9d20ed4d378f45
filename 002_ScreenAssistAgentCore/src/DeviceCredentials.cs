namespace ScreenAssist.Agent.Core;

/// Sunucunun kayıtta verdiği cihaz kimlik bilgileri.
public sealed record DeviceCredentials(string UserName, string Password, Guid DeviceId);
