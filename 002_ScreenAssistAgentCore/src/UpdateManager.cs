/*
 * Installs self-update packages into folders named by their version under a root folder, and
 * chooses which installed version to start. InstallAsync saves the package as a temporary zip and
 * checks its SHA-256 against the manifest. It then extracts into a staging folder, verifies the
 * main program's signature, moves staging into the version folder and prunes older versions. At
 * startup PickCandidate returns the highest newer version that has no .bad mark, and
 * TryBeginLaunch counts launches in .attempts. MarkHealthy, called from the running version,
 * writes .ok. Without .ok, three launches are allowed; the fourth writes .bad, so PickCandidate
 * skips that folder afterwards.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ScreenAssist.Agent.Core;

/// <summary>Kendini güncelleme: sürüm klasörleri + hazırlık (staging) klasörü + sağlık işareti + bozuk sürümde geri dönüş.</summary>
public sealed class UpdateManager
{
    public const string ExeName = "ScreenAssist.Agent.exe";
    private const int MaxAttempts = 3;            // bu kadar başarısız başlatmadan sonra sürüm .bad olarak işaretlenir
    private readonly string _root;
    private readonly ISignatureVerifier _verifier;

    public UpdateManager(string? root = null, ISignatureVerifier? verifier = null)
    {
        _root = root ?? Path.Combine(CredentialStore.DefaultDirectory, "versions");
        _verifier = verifier ?? new AuthenticodeVerifier();
    }

    /// <summary>
    /// Both strings must parse, or the result is false. The comparison is numeric, so "1.10.0" is
    /// newer than "1.9.0".
    /// </summary>
    public static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate, out var c) && Version.TryParse(current, out var k) && c > k;

    public async Task<string> InstallAsync(UpdateManifest manifest, Stream package, string signerThumbprint, CancellationToken ct)
    {
        // The version becomes file and folder names below, so an unparseable value is rejected
        // before any path is built.
        if (!Version.TryParse(manifest.Version, out _)) throw new InvalidDataException("Geçersiz sürüm.");

        Directory.CreateDirectory(_root);
        var zipPath = Path.Combine(_root, manifest.Version + ".zip.tmp");
        // The using block closes the file before it is read back for hashing.
        await using (var fs = File.Create(zipPath)) await package.CopyToAsync(fs, ct);

        // Sıra: önce bütünlük denetimi, sonra hazırlık klasörüne açma, en son ana programın imzası.
        var staging = Path.Combine(_root, manifest.Version + ".staging");
        try
        {
            // The whole package is read into memory. ToHexString gives uppercase hex, so the
            // comparison ignores case.
            var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(zipPath, ct)));
            if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Paket özeti (SHA-256) eşleşmiyor.");

            // Leftover staging content is removed so that extraction starts from an empty folder.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Extract(zipPath, staging);

            var exe = Path.Combine(staging, ExeName);
            if (!File.Exists(exe)) throw new InvalidDataException("Pakette ana program yok.");
            // The signature is checked while the program is still in staging, so a rejected
            // package never appears where PickCandidate looks.
            if (!_verifier.IsTrusted(exe, signerThumbprint)) throw new InvalidDataException("Paket imzası doğrulanamadı.");

            var final = Path.Combine(_root, manifest.Version);
            // Directory.Move needs a destination that does not exist, so a reinstall of the same
            // version replaces the old folder.
            if (Directory.Exists(final)) Directory.Delete(final, true);
            Directory.Move(staging, final);
            // Only the two highest version folders are kept, which include the one just installed.
            Prune(keep: 2);
            return Path.Combine(final, ExeName);
        }
        finally
        {
            // This also runs on success; the staging folder has already been moved by then, so
            // only the zip is deleted.
            File.Delete(zipPath);
            if (Directory.Exists(staging)) Directory.Delete(staging, true); // başarısızlıkta hazırlık klasörü kalmaz
        }
    }

    /// <summary>Hedef klasörün dışına çıkan girişleri reddederek paketi açar.</summary>
    internal static void Extract(string zip, string destination)
    {
        Directory.CreateDirectory(destination);
        // The trailing separator keeps a sibling such as "...\1.0x" from passing the prefix check
        // for "...\1.0".
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            // An entry such as "../x.exe" throws here. Entries extracted before it stay in staging
            // until InstallAsync's cleanup deletes it.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Paket geçersiz yol içeriyor.");
            // Zip entries whose names end in '/' are directories.
            if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
        }
    }

    /// <summary>
    /// Başlatılacak aday: paketteki sürümden yeni, .bad işareti olmayan ve ana programı bulunan
    /// en yüksek sürüm; yoksa <c>null</c>.
    /// </summary>
    public string? PickCandidate(string bundledVersion)
    {
        if (!Directory.Exists(_root)) return null;   // sürüm klasörü yoksa aday da yok
        // Names like "1.2.0.staging" fail Version.TryParse and are skipped. Example with bundled
        // version 1.1.0: folders 1.2.0 (ok) and 1.3.0 (.bad) give 1.2.0.
        return Directory.GetDirectories(_root)
            .Select(d => (Dir: d, Name: Path.GetFileName(d)))
            .Where(x => Version.TryParse(x.Name, out _) && IsNewer(x.Name, bundledVersion) && !File.Exists(Path.Combine(x.Dir, ".bad")) && File.Exists(Path.Combine(x.Dir, ExeName)))
            .OrderByDescending(x => Version.Parse(x.Name))
            .Select(x => Path.Combine(x.Dir, ExeName))
            .FirstOrDefault();
    }

    /// <summary>Aday başlatılmadan ÖNCE: sağlıklıysa çalışmaya HER ZAMAN izin ver; değilse deneme sayacı.</summary>
    public bool TryBeginLaunch(string candidateExe)
    {
        var dir = Path.GetDirectoryName(candidateExe)!;
        // Once a version has .ok, its counter is never touched again.
        if (File.Exists(Path.Combine(dir, ".ok"))) return true;

        var attemptsFile = Path.Combine(dir, ".attempts");
        // A missing or unreadable counter counts as zero.
        var attempts = File.Exists(attemptsFile) && int.TryParse(File.ReadAllText(attemptsFile), out var n) ? n : 0;

        if (attempts >= MaxAttempts)
        {
            File.WriteAllText(Path.Combine(dir, ".bad"), $"{DateTime.UtcNow:O} {attempts} başarısız başlatma");
            return false;
        }
        // The counter is raised before launch, so a crash before MarkHealthy leaves it raised.
        File.WriteAllText(attemptsFile, (attempts + 1).ToString());
        return true;
    }

    /// <summary>Çalışan sürümü sağlıklı olarak işaretler ve deneme sayacını siler.</summary>
    public void MarkHealthy(string runningExe)
    {
        var dir = Path.GetDirectoryName(runningExe)!;
        if (!Version.TryParse(Path.GetFileName(dir), out _)) return;   // sürüm klasöründe değilse işaret yazılmaz
        File.WriteAllText(Path.Combine(dir, ".ok"), DateTime.UtcNow.ToString("O"));
        var attemptsFile = Path.Combine(dir, ".attempts");
        if (File.Exists(attemptsFile)) File.Delete(attemptsFile);
    }

    private void Prune(int keep)
    {
        // Only folders with version names are considered, and they are ordered numerically.
        foreach (var dir in Directory.GetDirectories(_root)
                                     .Where(d => Version.TryParse(Path.GetFileName(d), out _))
                                     .OrderByDescending(d => Version.Parse(Path.GetFileName(d)))
                                     .Skip(keep))
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } // kullanımda olan klasör atlanır
        }
    }

    /// <summary>Manifestten oku; güncelleme yoksa null.</summary>
    public static UpdateManifest? ParseManifest(JsonElement e)
    {
        // A missing flag or any value other than JSON true, including the string "true", means no
        // update.
        if (!e.TryGetProperty("updateAvailable", out var avail) || avail.ValueKind != JsonValueKind.True) return null;
        // version, sha256 and size are required; GetProperty throws if one is absent.
        // minimumVersion is optional and used only when it is a string.
        return new UpdateManifest(
            e.GetProperty("version").GetString()!,
            e.GetProperty("sha256").GetString()!,
            e.GetProperty("size").GetInt64(),
            e.TryGetProperty("minimumVersion", out var mv) && mv.ValueKind == JsonValueKind.String ? mv.GetString() : null);
    }
}
