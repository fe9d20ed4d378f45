using System.Text.Json;

namespace ScreenAssist.Agent.Core;

/// <summary>Kayıtta alınan cihaz kimlik bilgilerini ajan klasöründeki bir dosyada saklar.</summary>
public sealed class CredentialStore
{
    public static string DefaultDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenAssist");

    private readonly string _directory;

    public CredentialStore(string? directory = null) => _directory = directory ?? DefaultDirectory;

    private string FilePath => Path.Combine(_directory, "device.json");

    /// <summary>Kayıt yoksa null.</summary>
    public DeviceCredentials? Load()
        => File.Exists(FilePath) ? JsonSerializer.Deserialize<DeviceCredentials>(File.ReadAllText(FilePath)) : null;

    public void Save(DeviceCredentials credentials)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(credentials));
    }
}
