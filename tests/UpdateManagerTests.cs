/*
 * Tests installing and choosing versions, each test working in its own new temporary root.
 * Packages are built in memory as zip archives and installed with a hash taken from their bytes. A
 * nested verifier answers signature checks from a flag that one test clears.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ScreenAssist.Agent.Core;
using Xunit;

namespace ScreenAssist.Agent.Tests;

public sealed class UpdateManagerTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with an empty root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private bool _trusted = true;

    /// <summary>
    /// A file passes only when the flag is set, the pin equals "PIN" and the file exists.
    /// </summary>
    private sealed class Verifier(UpdateManagerTests t) : ISignatureVerifier
    {
        public bool IsTrusted(string filePath, string pinnedThumbprint) => t._trusted && pinnedThumbprint == "PIN" && File.Exists(filePath);
    }

    private UpdateManager Manager() => new(_root, new Verifier(this));

    private static byte[] Zip(params string[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var entry in entries)
                using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("x");
        return ms.ToArray();
    }

    /// <summary>
    /// With no hash given, the manifest gets the lowercase hex SHA-256 of the package, so it
    /// matches; passing "00" forces a mismatch.
    /// </summary>
    private Task<string> Install(string version, byte[] package, string? sha = null)
        => Manager().InstallAsync(new UpdateManifest(version, sha ?? Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), package.Length, null),
                                  new MemoryStream(package), "PIN", default);

    [Fact]
    public async Task Install_LandsInVersionFolder_AndKeepsTwoVersions()
    {
        foreach (var v in new[] { "1.0.0", "1.1.0", "1.2.0" })
            await Install(v, Zip(UpdateManager.ExeName, "lib/a.dll"));

        Assert.True(File.Exists(Path.Combine(_root, "1.2.0", "lib", "a.dll")));
        Assert.Equal(Path.Combine(_root, "1.2.0", UpdateManager.ExeName), Manager().PickCandidate("1.0.0"));
        // After three installs, only the two newest version folders are expected to remain.
        Assert.Equal(["1.1.0", "1.2.0"], Directory.GetFileSystemEntries(_root).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("escape")]
    [InlineData("noexe")]
    [InlineData("untrusted")]
    public async Task Install_RejectsBadPackage_AndLeavesNothingBehind(string fault)
    {
        // Each fault breaks one check and leaves the rest valid.
        _trusted = fault != "untrusted";
        var package = fault switch
        {
            "escape" => Zip(UpdateManager.ExeName, "../evil.dll"),
            "noexe" => Zip("other.exe"),
            _ => Zip(UpdateManager.ExeName),
        };
        await Assert.ThrowsAsync<InvalidDataException>(() => Install("2.0.0", package, fault == "hash" ? "00" : null));
        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    private string Version(string name, params string[] files)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), "");
        return Path.Combine(dir, UpdateManager.ExeName);
    }

    [Fact]
    public void PickCandidate_TakesHighestNewerHealthyVersion_AndFourthUnhealthyLaunchMarksBad()
    {
        var manager = Manager();
        // Only 1.5.0 qualifies: 0.9.0 is older than 1.0.0, 1.8.0 lacks the executable, 2.0.0 has a
        // .bad marker and nightly is not numeric.
        Version("0.9.0", UpdateManager.ExeName);
        var good = Version("1.5.0", UpdateManager.ExeName);
        Version("1.8.0");
        Version("2.0.0", UpdateManager.ExeName, ".bad");
        Version("nightly", UpdateManager.ExeName);
        Assert.Equal(good, manager.PickCandidate("1.0.0"));

        // Three unconfirmed launches succeed and the fourth is refused, after which no candidate
        // is expected.
        Assert.All(Enumerable.Range(0, 3), _ => Assert.True(manager.TryBeginLaunch(good)));
        Assert.False(manager.TryBeginLaunch(good));
        Assert.Null(manager.PickCandidate("1.0.0"));
    }

    [Fact]
    public void MarkHealthy_LetsVersionAlwaysLaunch()
    {
        var manager = Manager();
        var exe = Version("3.0.0", UpdateManager.ExeName);
        manager.TryBeginLaunch(exe);
        // Once marked healthy, the launch limit no longer applies.
        manager.MarkHealthy(exe);
        Assert.All(Enumerable.Range(0, 5), _ => Assert.True(manager.TryBeginLaunch(exe)));
        Assert.Equal(exe, manager.PickCandidate("1.0.0"));
    }
}
