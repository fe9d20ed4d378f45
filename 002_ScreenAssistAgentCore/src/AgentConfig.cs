using System.Text.Json;

namespace ScreenAssist.Agent.Core;

/// <summary>Ajan ayarları; programın yanındaki agent.json dosyasından okunur.</summary>
public sealed record AgentConfig(Uri ServerUrl, Guid CustomerId, string SignerThumbprint = "")
{
    public static AgentConfig Load(string path)
        => JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
           ?? throw new InvalidDataException("agent.json okunamadı.");
}
