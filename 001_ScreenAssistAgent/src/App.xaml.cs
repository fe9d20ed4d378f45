using System.Net.Http;
using System.Windows;
using ScreenAssist.Agent.Core;

namespace ScreenAssist.Agent;

/// <summary>Ayarları yükler, sunucu istemcisini ve güncelleyiciyi kurar, ana pencereyi açar.</summary>
public sealed partial class App
{
    private ScreenProfiler? _profiler;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var config = AgentConfig.Load(Path.Combine(AppContext.BaseDirectory, "agent.json"));
        var api = new ApiClient(new HttpClient(), config, new CredentialStore());
        var updates = new UpdateManager();
        _profiler = new ScreenProfiler();
        // Buraya ulaşan sürüm sağlıklıdır; bir sonraki açılışta .bad sayılmaz.
        updates.MarkHealthy(Environment.ProcessPath!);
        MainWindow = new MainWindow(api, updates, _profiler, config.SignerThumbprint);
        MainWindow.Show();
    }

    private void OnExit(object sender, ExitEventArgs e) => _profiler?.Dispose();
}
