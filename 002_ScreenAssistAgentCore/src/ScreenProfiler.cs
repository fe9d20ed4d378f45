using System.Security.Cryptography;
using System.Text;
using FlaUI.Core.AutomationElements;
using FlaUI.UIA3;
using ScreenAssist.Application.Helpers;

namespace ScreenAssist.Agent.Core;

/// <summary>Ekran profiler'ı: seçilen pencereyi UI Automation ile gezip bir profil çıkarır.</summary>
public sealed class ScreenProfiler : IDisposable
{
    /// <summary>
    /// Depth and node caps bound the walk of Capture; reaching either one marks the profile as
    /// truncated rather than failing it.
    /// </summary>
    public const int MaxDepth = 12;
    public const int MaxNodes = 400;
    /// <summary>Gezinti bütçesi; aşılırsa profil kesik (truncated) olarak işaretlenir.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(800);

    private readonly UIA3Automation _automation = new();

    /// <summary>Profil çıkarılamadığında (pencere erişilemez) null döner; çağıran bunu "profil yok" sayar.</summary>
    public ProfileResult? Capture(nint windowHandle, string processName)
    {
        AutomationElement root;
        // A window that UI Automation cannot open yields null, so the caller treats it as having
        // no profile instead of getting an exception.
        try { root = _automation.FromHandle(windowHandle); } catch (Exception) { return null; }

        var found = new List<(string Role, string Name, string AutomationId)>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int nodes = 0;
        bool truncated = false;

        void Walk(AutomationElement e, int depth)
        {
            // Once any limit is hit, every remaining branch returns at once, so the profile
            // reflects only nodes visited before the cut.
            if (truncated) return;
            if (depth > MaxDepth || nodes >= MaxNodes || sw.Elapsed > Budget)
            {
                truncated = true;
                return;
            }
            // Counted before the role check, so nodes that fail or are opaque still use up the
            // 400-node budget.
            nodes++;

            string role;
            try { role = e.ControlType.ToString(); } catch (Exception) { return; }

            // Opaque roles are pruned with their whole subtree, so none of their descendants'
            // names are read.
            if (ElementSanitizer.OpaqueRoles.Contains(role)) return;   // alt ağaca hiç girme

            if (ElementSanitizer.AllowedRoles.Contains(role) && TryName(e, role, out var name))
                found.Add((role, name, SafeId(e)));

            AutomationElement[] children;
            try { children = e.FindAllChildren(); } catch (Exception) { return; }
            foreach (var c in children) Walk(c, depth + 1);
        }

        Walk(root, 0);
        return Build(processName, found, truncated);
    }

    private static bool TryName(AutomationElement e, string role, out string cleaned)
    {
        cleaned = "";
        string? raw;
        try { raw = e.Properties.Name.ValueOrDefault; } catch (Exception) { return false; }
        if (raw is null) return false;

        // Metin etiketleri sondaki ":" ile biter (ör. "Toplam:" etiketi).
        if (role == "Text")
        {
            var t = raw.Trim();
            // Only text ending in ":" counts as a label; "Toplam:" is kept as "Toplam" and plain
            // "Toplam" is dropped.
            if (!t.EndsWith(':')) return false;
            raw = t.TrimEnd(':');
        }

        return ElementSanitizer.TryClean(role, raw, out cleaned);
    }

    /// <summary>AutomationId sır taşıyabilir (ör. gömülü bir URL). Yukarıda olduğu gibi denetlenmez, yalnız HASH'e girer.</summary>
    private static string SafeId(AutomationElement e)
    {
        // A missing or failing AutomationId becomes "", so elements without an id still hash
        // consistently.
        try { return e.Properties.AutomationId.ValueOrDefault ?? ""; } catch (Exception) { return ""; }
    }

    /// <summary>Test için saf kısım: ham düğümlerden kanonik sürüm + özet üretir.</summary>
    public static ProfileResult Build(string processName, IEnumerable<(string Role, string Name, string AutomationId)> found, bool truncated = false)
    {
        var list = found.ToList();
        // Text labels are left out of the fingerprint, and entries are deduplicated and sorted
        // ordinally, so changing labels or a different tree order give the same version.
        var fingerprint = string.Join("\n",
            list.Where(f => f.Role != "Text")
                .Select(f => $"{f.Role}|{f.AutomationId}|{f.Name}")
                .Distinct()
                .Order(StringComparer.Ordinal));
        // The process name is lowercased, so "App" and "app" hash alike.
        var input = processName.ToLowerInvariant() + "\n" + fingerprint;
        // This keeps the first 16 hex characters, which is 64 bits of the SHA-256.
        var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant()[..16];
        // The summary still contains Text entries and omits AutomationId, which the fingerprint
        // alone uses.
        var summary = list.Select(f => new ProfiledElement(f.Role, f.Name)).Distinct().ToList();
        return new ProfileResult(version, summary, truncated);
    }

    /// <summary>Pencerenin görünen metnini çıkarır (sır denetimi yapılmaz).</summary>
    public string ReadVisibleText(nint windowHandle, string rawTitle)
    {
        var lines = new List<string>();
        var seen = new HashSet<string>();
        if (!string.IsNullOrWhiteSpace(rawTitle))
            lines.Add("Pencere başlığı: " + rawTitle.Trim());

        AutomationElement root;
        try { root = _automation.FromHandle(windowHandle); } catch (Exception) { return string.Join(Environment.NewLine, lines); }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        int nodes = 0;
        int chars = 0;

        void Take(string? raw)
        {
            var t = raw?.Trim();
            // Strings shorter than two characters after trimming, and null, are skipped.
            if (t is not { Length: >= 2 }) return;      // tek karakterlik parçalar atlanır
            if (!seen.Add(t)) return;                   // aynı metin tekrar eklenmez
            // Dedup checks the whole string before the 600-character cut, so two long texts that share their first
            // 600 characters both appear.
            lines.Add(t.Length > 600 ? t[..600] : t);   // tek dev metin tüm bütçeyi yemesin
            chars += t.Length > 600 ? 600 : t.Length;
        }

        // Edit/Document öğelerinde ad yanında değer ve belge metni de alınır.
        void Leaf(AutomationElement e, int depth)
        {
            // The post-increment counts the 4001st call before rejecting it; chars is checked only
            // on entry, so the output can pass 3500 by one node's text.
            if (depth > 25 || nodes++ >= 4000 || chars > 3500 || sw.Elapsed > TimeSpan.FromSeconds(3)) return;
            string role;
            try { role = e.ControlType.ToString(); } catch (Exception) { return; }
            try { Take(e.Properties.Name.ValueOrDefault); } catch (Exception) { }
            if (role is "Edit" or "Document")
            {
                try { Take(e.Patterns.Value.PatternOrDefault?.Value.ValueOrDefault); } catch (Exception) { }
                try { if (role == "Document") Take(e.Patterns.Text.PatternOrDefault?.DocumentRange.GetText(2000)); } catch (Exception) { }
            }
            AutomationElement[] ch;
            try { ch = e.FindAllChildren(); } catch (Exception) { return; }
            foreach (var c in ch) Leaf(c, depth + 1);
        }

        Leaf(root, 0);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Pencerede terimlerle eşleşen görünür öğeleri arar ve konumlarını döndürür.
    /// Puanı en iyi puanın en fazla 1 gerisinde kalan adaylar, puana göre sıralanıp
    /// aynı 8px hücreye düşenler ayıklanarak en fazla 3 tane döner.
    /// </summary>
    public IReadOnlyList<ScreenHit> FindElements(nint windowHandle, IReadOnlyList<IReadOnlyList<string>> terms)
    {
        AutomationElement root;
        try { root = _automation.FromHandle(windowHandle); } catch (Exception) { return Array.Empty<ScreenHit>(); }

        var found = new List<(int Score, ScreenHit Hit)>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int nodes = 0;

        void Walk(AutomationElement e, int depth)
        {
            // This search uses looser caps than Capture (depth 30, 6000 nodes, 3 s) because it
            // does not build a profile.
            if (depth > 30 || nodes++ >= 6000 || sw.Elapsed > TimeSpan.FromSeconds(3)) return;

            try
            {
                var name = e.Properties.Name.ValueOrDefault;
                var score = name is null ? 0 : ScreenFinder.Score(terms, name);
                // Offscreen elements and boxes of 3px or less are ignored, so hidden or degenerate
                // matches are never returned.
                if (score > 0 && !e.Properties.IsOffscreen.ValueOrDefault)
                {
                    var r = e.Properties.BoundingRectangle.ValueOrDefault;
                    if (r.Width > 3 && r.Height > 3)
                        found.Add((score, new ScreenHit(name!.Trim(), r.X, r.Y, r.Width, r.Height)));
                }
            }
            catch (Exception) { }

            AutomationElement[] children;
            try { children = e.FindAllChildren(); } catch (Exception) { return; }
            foreach (var c in children) Walk(c, depth + 1);
        }

        Walk(root, 0);

        // Hits within one point of the best are kept; with scores 5, 4, 3 only 5 and 4 survive. An
        // empty list returns empty.
        var best = found.Count == 0 ? 0 : found.Max(f => f.Score);
        return found
            .Where(f => f.Score >= best - 1)
            .OrderByDescending(f => f.Score)
            .Select(f => f.Hit)
            // Aynı 8px hücreye düşen isabetlerden yalnız ilki kalır.
            .DistinctBy(h => (h.X / 8, h.Y / 8))
            .Take(3)
            .ToList();
    }

    public void Dispose() => _automation.Dispose();
}
