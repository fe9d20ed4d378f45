using ScreenAssist.Application.Helpers;

namespace ScreenAssist.Agent.Core;

/// <summary>Bir öğe adının yanıttaki ifadelerle ne kadar eşleştiğini puanlar.</summary>
public static class ScreenFinder
{
    /// <summary>
    /// Tüm kelimeleri adda geçen ifade, kelime sayısı kadar puan alır; ad ifadenin kendisiyse 1 fazla.
    /// En iyi ifadenin puanı döner, hiçbiri eşleşmezse 0.
    /// </summary>
    public static int Score(IReadOnlyList<IReadOnlyList<string>> terms, string name)
    {
        var folded = ElementSanitizer.Fold(name);
        var best = 0;
        foreach (var phrase in terms)
        {
            if (phrase.Count == 0 || !phrase.All(w => folded.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
            var whole = folded.Equals(string.Join(' ', phrase), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            best = Math.Max(best, phrase.Count + whole);
        }
        return best;
    }
}
