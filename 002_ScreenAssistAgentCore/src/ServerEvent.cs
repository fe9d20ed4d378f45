using System.Text.Json;

namespace ScreenAssist.Agent.Core;

// ===== Server → Agent (tagged union, discriminated by event name) =====

public record ServerEvent(string Name, JsonElement Data);
