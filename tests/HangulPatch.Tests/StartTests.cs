using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The start as the README gives it: the game stand-in in its own process, on a plugins folder.
public class StartTests
{
    /// <summary>
    /// A new temporary folder for each call keeps every game's missing-keys.txt apart.
    /// </summary>
    private static string Folder(params (string Name, string Text)[] files)
    {
        string folder = Directory.CreateTempSubdirectory("hangulpatch").FullName;
        foreach (string name in new[] { "HangulPatch.dll", "translations.json", "display-translations.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));
        // WriteAllText replaces a copied file of the same name, so a test can override a
        // translation file.
        foreach (var file in files)
            File.WriteAllText(Path.Combine(folder, file.Name), file.Text);
        return folder;
    }

    private static (string Out, string Log) Start(string folder, string input)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"), folder },
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var game = Process.Start(start)!;
        game.StandardInput.Write(input);
        // Closing the input ends Program's read loop; Quit then destroys the plugins' GameObject,
        // which runs the plugin's OnDestroy.
        game.StandardInput.Close();
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither pipe fills up and stalls the child process.
        var log = game.StandardError.ReadToEndAsync();
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return (output, log.Result);
    }

    [Fact]
    public void LoadsTranslatesAndReportsAtQuit()
    {
        string folder = Folder();
        foreach (string name in new[] { "korean-font.bundle", "credit-overlay.png" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));
        // other.key is the only key with no dictionary entry, so it alone should be written to
        // missing-keys.txt.
        var (output, log) = Start(folder, "text menu.play Play\ntext other.key Open\nscene MainMenu\n");

        Assert.Equal("게임 시작\nOpen\noverlay HangulPatchCredit 640x360\n", output);
        Assert.Contains("번역 7건", log);
        Assert.Contains("원문 색인 5건 (같은 원문에 번역이 갈리는 1건은 제외)", log);
        Assert.Contains("직접 표시 번역 3건", log);
        Assert.Contains("후킹 5개 성공", log);
        // TMP was not ready at Awake: the font came with the first text, after the hooks.
        Assert.True(log.IndexOf("한글 폰트 폴백 등록: 'Korean Fallback SDF'") > log.IndexOf("후킹 5개 성공"));
        Assert.Contains("한글패치 종료 — 적용 1건 · 원문변경으로 건너뜀 0건 · 사전에 없는 키 1종", log);
        Assert.Equal(new[] { "other.key\tOpen" }, File.ReadAllLines(Path.Combine(folder, "missing-keys.txt")));
    }

    [Fact]
    public void DisplayKeysThatDifferOnlyByCaseShareOneEntry()
    {
        // The two display keys differ only by case; "Ok" is still expected to show its
        // translation.
        string display = "{\"en:OK\": [\"OK\", \"확인\"], \"en:Ok\": [\"Ok\", \"확인\"]}";
        Assert.Equal("확인\n", Start(Folder(("display-translations.json", display)), "show Ok\n").Out);
    }

    /// <summary>
    /// The rows are: neither file present; both files empty; a bundle whose only font lacks 한, with
    /// an image missing the PNG signature; a bundle line with no tab, which LoadFromFile rejects.
    /// </summary>
    [Theory]
    [InlineData(null, null, "한글 폰트 번들이 없습니다", "크레딧 이미지가 없습니다")]
    [InlineData("", "", "폰트 번들 안에 TMP 폰트 에셋이 없습니다", "크레딧 이미지를 읽지 못했습니다")]
    [InlineData("Latin SDF\tabc\n", "GIF89a not a PNG", "'Latin SDF' 에서 '한' 이 그려지지 않아 건너뜁니다", "크레딧 이미지를 읽지 못했습니다")]
    [InlineData("no tab here\n", null, "폰트 번들을 열지 못했습니다", "크레딧 이미지가 없습니다")]
    public void FontAndCreditErrorsAreLoggedAndTextStillTranslates(string bundle, string png, string fontError, string creditError)
    {
        var files = new[] { ("korean-font.bundle", bundle), ("credit-overlay.png", png) };
        // A null content leaves that file out, so the first row runs with neither file present.
        var (output, log) = Start(Folder(files.Where(f => f.Item2 != null).ToArray()), "text menu.play Play\nscene MainMenu\n");

        Assert.Equal("게임 시작\nno overlay\n", output);
        Assert.Contains(fontError, log);
        Assert.Contains(creditError, log);
        // In every case no fallback font is registered, yet the lookup above still translates.
        Assert.DoesNotContain("한글 폰트 폴백 등록", log);
    }
}
