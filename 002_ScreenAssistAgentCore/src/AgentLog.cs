namespace ScreenAssist.Agent.Core;

/// <summary>Ajan klasöründeki agent.log dosyasına zaman damgalı satır ekler; hiçbir zaman hata fırlatmaz.</summary>
public static class AgentLog
{
    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(CredentialStore.DefaultDirectory);
            File.AppendAllText(Path.Combine(CredentialStore.DefaultDirectory, "agent.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // günlük yazılamazsa atlanır
    }
}
