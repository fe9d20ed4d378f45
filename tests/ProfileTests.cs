using ScreenAssist.Agent.Core;
using ScreenAssist.Application.Helpers;
using Xunit;

namespace ScreenAssist.Agent.Tests;

public sealed class ProfileTests
{
    [Fact]
    public void Build_LeavesTextLabelsAndOrderOutOfFingerprint()
    {
        var a = ScreenProfiler.Build("Notepad", [("Button", "Kaydet", "save"), ("Text", "Toplam", ""), ("MenuItem", "Dosya", "")]);
        var b = ScreenProfiler.Build("notepad", [("MenuItem", "Dosya", ""), ("Text", "Ara toplam", ""), ("Button", "Kaydet", "save")]);
        var c = ScreenProfiler.Build("notepad", [("MenuItem", "Dosya", ""), ("Button", "Kaydet", "other")]);

        Assert.Equal(a.Fingerprint, b.Fingerprint);
        Assert.NotEqual(a.Fingerprint, c.Fingerprint);
        Assert.Equal(16, a.Fingerprint.Length);
        Assert.Contains(new ProfiledElement("Text", "Toplam"), a.Elements);
    }

    [Theory]
    [InlineData("  Dosya \t  Aç ", true, "Dosya Aç")]
    [InlineData("   ", false, "")]
    [InlineData("Sayfa 2", false, "Sayfa 2")]
    [InlineData("ali@firma", false, "ali@firma")]
    [InlineData("https://firma", false, "https://firma")]
    public void TryClean_FoldsSpaces_AndRejectsNamesThatMayCarryData(string raw, bool ok, string cleaned)
    {
        Assert.Equal(ok, ElementSanitizer.TryClean("Button", raw, out var result));
        Assert.Equal(cleaned, result);
        Assert.False(ElementSanitizer.TryClean("Button", new string('a', 65), out _));
        Assert.True(ElementSanitizer.TryClean("Button", new string('a', 64), out _));
    }

    [Theory]
    [InlineData("Farklı Kaydet", 3)]   // tüm ad ifadenin kendisi: 2 + 1
    [InlineData("Dosyayı farklı kaydet...", 2)]
    [InlineData("Kaydet ve kapat", 1)]
    [InlineData("Aç", 0)]
    public void Score_CountsWordsOfBestPhrase_PlusOneForWholeName(string name, int score)
        => Assert.Equal(score, ScreenFinder.Score([["farklı", "kaydet"], ["kaydet"]], name));
}
