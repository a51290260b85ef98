using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The start as the README gives it: the game stand-in in its own process, on a plugins folder.
public class StartTests
{
    private static string Folder()
    {
        string folder = Directory.CreateTempSubdirectory("hangulpatch").FullName;
        foreach (string name in new[] { "HangulPatch.dll", "translations.json", "display-translations.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));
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
        game.StandardInput.Close();
        var log = game.StandardError.ReadToEndAsync();
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return (output, log.Result);
    }

    [Fact]
    public void LoadsTranslatesAndReportsAtQuit()
    {
        string folder = Folder();
        var (output, log) = Start(folder, "text menu.play Play\ntext other.key Open\n");

        Assert.Equal("게임 시작\nOpen\n", output);
        Assert.Contains("번역 7건", log);
        Assert.Contains("원문 색인 5건 (같은 원문에 번역이 갈리는 1건은 제외)", log);
        Assert.Contains("직접 표시 번역 3건", log);
        Assert.Contains("후킹 5개 성공", log);
        Assert.Contains("한글패치 종료 — 적용 1건 · 원문변경으로 건너뜀 0건 · 사전에 없는 키 1종", log);
        Assert.Equal(new[] { "other.key\tOpen" }, File.ReadAllLines(Path.Combine(folder, "missing-keys.txt")));
    }
}
