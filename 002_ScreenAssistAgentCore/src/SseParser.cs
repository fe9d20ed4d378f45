using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ScreenAssist.Agent.Core;

/// <summary>text/event-stream gövdesini olaylara ayırır; her olayın verisi JSON'dur.</summary>
public static class SseParser
{
    public static async IAsyncEnumerable<ServerEvent> ParseAsync(Stream stream, [EnumeratorCancellation] CancellationToken ct)
    {
        using var reader = new StreamReader(stream);
        string? name = null;
        var data = new List<string>();
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0)
            {
                // Boş satır olayı gönderir; verisi olmayan olay atlanır.
                if (data.Count > 0)
                    yield return new ServerEvent(name ?? "message", JsonSerializer.Deserialize<JsonElement>(string.Join('\n', data)));
                name = null;
                data.Clear();
            }
            else if (line.StartsWith("event:")) name = line[6..].Trim();
            else if (line.StartsWith("data:")) data.Add(line[5..].TrimStart());
            // ":" ile başlayan satır yorumdur; tanınmayan alanlar da yok sayılır.
        }
    }
}
