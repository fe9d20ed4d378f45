namespace ScreenAssist.Agent.Core;

/// Sunucunun bu ajan için verdiği ayarlar (api/config).
public sealed record AgentServerConfig(bool DiscoveryEnabled);
