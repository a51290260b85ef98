using System;
using System.IO;
using System.Linq;
using DorneTor;
using TMPro;
using Xunit;

// The plugin's tables, counters and patches are process-wide: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    // The plugin as the game stand-in loads it, once, from this folder where its data files sit.
    // Its log is read in StartTests.
    static PluginTests()
    {
        // ManualLogSource writes to standard error, so this drops the plugin's log here;
        // StartTests reads that log from a child process.
        Console.SetError(TextWriter.Null);
        // The same order as Program.Main, so the plugin's Awake runs while
        // TMP_Settings.fallbackFontAssets is still null.
        Program.LoadPlugins(AppContext.BaseDirectory);
        Program.StartEngine();
    }

    /// <summary>
    /// Program's Localization splits a key at '|' only when digits follow, so menu.play becomes the
    /// propertyName.
    /// </summary>
    [Fact]
    public void LookupReturnsTheKoreanOfAKnownKey() => Assert.Equal("게임 시작", Program.Run("text menu.play Play"));

    [Fact]
    public void WidgetSetTextShowsTheKoreanOfItsKey() => Assert.Equal("종료", Program.Run("label menu.quit Quit"));

    /// <summary>
    /// show sets a label's text with no PKLocalization attached, so only the English itself can
    /// lead to the Korean.
    /// </summary>
    [Fact]
    public void ShownTextIsTranslatedByItsEnglish() => Assert.Equal("설정", Program.Run("show Settings"));

    [Fact]
    public void FallbackFontIsRegisteredOnceAfterTheEngineStarts()
    {
        // StartEngine left the list empty, so a font registered again by either path would show up
        // as a second entry.
        Program.Run("text menu.play Play");
        Program.Run("label menu.quit Quit");
        Assert.Equal(new[] { "Korean Fallback SDF" }, TMP_Settings.fallbackFontAssets.Select(f => f.name));
    }

    [Fact]
    public void CreditOverlayShowsOnlyWhileTheMainMenuIsLoaded()
    {
        // A "no overlay" answer means no active ScreenSpaceOverlay canvas was found. 640x360 is
        // the size read from the credit PNG's IHDR.
        Assert.Equal("overlay HangulPatchCredit 640x360", Program.Run("scene MainMenu"));
        Assert.Equal("no overlay", Program.Run("scene Park"));
        Assert.Equal("overlay HangulPatchCredit 640x360", Program.Run("scene MainMenu"));
    }

    [Fact]
    public void ChangedEnglishIsLeftAloneAndCountedStale()
    {
        int stale = HangulPatchPlugin.Stale;
        Assert.Equal("Guests", Program.Run("text park.visitors Guests"));
        Assert.Equal(stale + 1, HangulPatchPlugin.Stale);
    }

    [Fact]
    public void UnknownKeysFallBackToTheSourceIndexElseAreWrittenAsMissing()
    {
        // unknown.key is not a dictionary key, so "Visitors" has to be found through the source
        // index.
        Assert.Equal("방문객", Program.Run("text unknown.key Visitors"));
        // Two entries translate "Open" differently, so it is left out of the source index.
        Assert.Equal("Open", Program.Run("text other.key Open"));
        Assert.Equal("이미 한글", Program.Run("text korean.key 이미 한글"));
        // The plugin folder here is AppContext.BaseDirectory; each line holds a key, a tab and the
        // English.
        string[] missing = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "missing-keys.txt"));
        Assert.Contains("other.key\tOpen", missing);
        Assert.DoesNotContain(missing, l => l.StartsWith("unknown.key") || l.StartsWith("korean.key"));
    }

    [Fact]
    public void KeysArePropertyNameThenCsvLineThenEnglish()
    {
        // Each step empties one field to walk the key order: propertyName, then
        // csvPath|csvLineIDX, then "en:" plus the reference English, then "en:" plus the shown
        // text.
        var loc = new PKLocalization { propertyName = "p", csvPath = "menu.csv", csvLineIDX = 3, referenceEngDef = "Ref" };
        Assert.Equal("p", Reflect.KeyOf(loc, "Shown"));
        loc.propertyName = "";
        Assert.Equal("menu.csv|3", Reflect.KeyOf(loc, "Shown"));
        loc.csvPath = null;
        Assert.Equal("en:Ref", Reflect.KeyOf(loc, "Shown"));
        loc.referenceEngDef = null;
        Assert.Equal("en:Shown", Reflect.KeyOf(loc, "Shown"));
        // Program turns "-" into no key fields at all, so this lookup falls back to the "en:Save
        // Game" key.
        Assert.Equal("불러오기", Program.Run("text menu.csv|3 Load Game"));
        Assert.Equal("게임 저장", Program.Run("text - Save Game"));
    }

    [Fact]
    public void LookupFindsTheLocalizationOnAnAssetOrItsArguments()
    {
        var asset = new PKLocalizationAsset { Localization = new PKLocalization { propertyName = "menu.play", referenceEngDef = "Play" } };
        Assert.Equal("게임 시작", asset.GetLocalizedText());
        // An asset among the arguments wins over the PKLocalization instance.
        string result = "Play";
        // Called directly: the instance, the call's argument array, then the result to rewrite.
        LookupPatch.Postfix(new PKLocalization { propertyName = "menu.quit" }, new object[] { asset }, ref result);
        Assert.Equal("게임 시작", result);
    }

    [Fact]
    public void LookupWithoutLocalizationTranslatesOnlyByTheSourceIndex()
    {
        // Both a null argument array and an instance that is not a PKLocalization are expected to
        // count as lookups without a localization.
        int noLoc = LookupPatch.NoLoc;
        string visitors = "Visitors", open = "Open";
        LookupPatch.Postfix(null, new object[0], ref visitors);
        LookupPatch.Postfix(new object(), null, ref open);
        Assert.Equal(("방문객", "Open"), (visitors, open));
        Assert.Equal(noLoc + 2, LookupPatch.NoLoc);
    }

    /// <summary>
    /// The rows test, in order: a match that ignores case; a template with Rex filled in; a match
    /// once the tags are stripped (and the tags are dropped); tags kept around the filled part; a
    /// template tail with no name, left alone; and unknown text, left unchanged.
    /// </summary>
    [Theory]
    [InlineData("SETTINGS", "설정")]
    [InlineData("Rex was born", "Rex 탄생")]
    [InlineData("<b>Loading...</b>", "불러오는 중...")]
    [InlineData("<size=20>Rex</size> was born", "<size=20>Rex</size> 탄생")]
    [InlineData("was born", "was born")]
    [InlineData("<b>Unknown</b>", "<b>Unknown</b>")]
    public void DisplayMatchesIgnoringCaseThenTemplatesThenWithoutRichText(string shown, string expected) =>
        Assert.Equal(expected, Program.Run("show " + shown));
}

public class MiniJsonTests
{
    [Fact]
    public void ReadsPairsSkippingStrayCommasAndShortArrays()
    {
        // The unknown escape \q yields a plain q. Only the first two strings of an array are kept,
        // a one-string array drops its key, and stray or trailing commas are skipped.
        var map = MiniJson.ParsePairMap(" {,\"a\": [\"x\\\"\\n\\u0041\\q\", \"y\", \"z\"],, \"b\": [\"one\"], \"c\": [\"1\",\"2\",],} ");
        Assert.Equal(new[] { "x\"\nAq", "y" }, map["a"]);
        Assert.False(map.ContainsKey("b"));
        Assert.Equal(new[] { "1", "2" }, map["c"]);
    }

    [Fact]
    public void KeepsTheEntriesBeforeMalformedInput()
    {
        // Parsing stops at an unclosed array or at a value that is not an array, and keeps the
        // entries read before it; a top level that is not an object gives an empty map.
        Assert.Equal(new[] { "a" }, MiniJson.ParsePairMap("{\"a\":[\"1\",\"2\"], \"b\":[\"1\"").Keys);
        Assert.Equal(new[] { "a" }, MiniJson.ParsePairMap("{\"a\":[\"1\",\"2\"], \"b\": 3}").Keys);
        Assert.Empty(MiniJson.ParsePairMap("[\"a\"]"));
    }
}
