/*
 * Starts the agent: unless --no-update is passed, it asks UpdateManager for a candidate matching
 * the current version, and if TryBeginLaunch agrees, runs that executable with the same arguments
 * and returns 0; otherwise it runs App.
 */
using ScreenAssist.Agent.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace ScreenAssist.Agent;

public static class Program
{
    /// <summary>
    /// ToString(3) yields major.minor.build, and "0.0.0" covers an assembly without a version.
    /// </summary>
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    [STAThread]
    public static int Main(string[] args)
    {
        // Kurulu daha yeni bir sürüm varsa açılışta ona devredilir
        if (!args.Contains("--no-update"))
        {
            try
            {
                var manager = new UpdateManager(null, null);
                var candidate = manager.PickCandidate(Version);
                if (candidate is not null && manager.TryBeginLaunch(candidate))
                {
                    var start = new ProcessStartInfo(candidate) { UseShellExecute = false };
                    // ArgumentList passes each argument separately, so the child receives them
                    // unchanged.
                    foreach (var arg in args) start.ArgumentList.Add(arg);
                    Process.Start(start);
                    return 0;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
            {
                // Only these failure types are caught; after logging, startup continues with this
                // version.
                AgentLog.Write("Güncelleme başlatıcısı atlandı: " + ex.Message);
            }
        }
        var application = new App();
        application.InitializeComponent();
        return application.Run();
    }
}
