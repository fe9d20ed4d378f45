namespace ScreenAssist.Application.Helpers;

/// <summary>Profile yalnız veri taşımayan öğe adlarını alır.</summary>
public static class ElementSanitizer
{
    /// <summary>Alt ağacı kullanıcı verisi taşıyan, hiç okunmayan denetim türleri.</summary>
    public static readonly IReadOnlySet<string> OpaqueRoles = new HashSet<string>
        { "Document", "Edit", "DataGrid", "Table", "List", "Tree" };

    /// <summary>Adı profile giren denetim türleri.</summary>
    public static readonly IReadOnlySet<string> AllowedRoles = new HashSet<string>
        { "Button", "SplitButton", "MenuItem", "TabItem", "CheckBox", "RadioButton", "ComboBox", "Hyperlink", "Group", "HeaderItem", "Text" };

    /// <summary>Boşlukları sadeleştirir; boş, 64 karakterden uzun ya da veri taşıyabilecek (rakam, "@", "://") adda false.</summary>
    public static bool TryClean(string role, string raw, out string cleaned)
    {
        cleaned = Fold(raw);
        return cleaned.Length is > 0 and <= 64 && !cleaned.Any(char.IsDigit) && !cleaned.Contains('@') && !cleaned.Contains("://");
    }

    /// <summary>Boşlukları tek boşluğa indirir ve kırpar.</summary>
    internal static string Fold(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
