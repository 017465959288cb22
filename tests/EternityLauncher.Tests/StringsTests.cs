/*
 * Checks the Strings localization object: language switching and its change events, fallback for
 * unknown keys, and culture-aware byte formatting.
 */
using EternityLauncher.Localization;

namespace EternityLauncher.Tests;

public sealed class StringsTests
{
    [Fact]
    public void LanguageChangeNotifiesOnceAndOnlyForANewSupportedCode()
    {
        var strings = new Strings();
        var properties = new List<string?>();
        var changes = 0;
        strings.PropertyChanged += (_, e) => properties.Add(e.PropertyName);
        strings.LanguageChanged += () => changes++;

        // The first pt raises Item[] for indexer bindings and then Language. The repeated pt and
        // the unsupported xx must raise nothing and leave Portuguese active.
        strings.Language = "pt";
        strings.Language = "pt";
        strings.Language = "xx";

        Assert.Equal(["Item[]", "Language"], properties);
        Assert.Equal(1, changes);
        Assert.Equal("Fechar", strings["Close"]);
    }

    [Fact]
    public void MissingKeyFallsBackToTheKey()
    {
        var strings = new Strings { Language = "es" };
        // An unknown key returns the key itself, even in a non-default language.
        Assert.Equal("NoSuchKey", strings.Get("NoSuchKey"));
    }

    [Fact]
    public void BytesFollowTheLanguageCulture()
    {
        var strings = new Strings();
        // 1536 bytes is 1.5 KB, and after switching to Portuguese the same value uses a comma as
        // its decimal separator.
        Assert.Equal(("512 B", "1.5 KB"), (strings.Bytes(512), strings.Bytes(1536)));
        strings.Language = "pt";
        Assert.Equal("1,5 KB", strings.Bytes(1536));
    }
}
