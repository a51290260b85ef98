// Stand-in for the game's start, not the game: it does BepInEx's part (loads the DLLs of a
// plugins folder and adds each [BepInPlugin] type to a GameObject, so Awake runs), starts the
// engine, then drives the game's text from commands on standard input, printing what the game
// shows. At the end of the input the game quits: the plugins' GameObject is destroyed.
//   text KEY ENGLISH    a PKLocalization's GetLocalizedText (KEY: propertyName, csvPath|csvLineIDX or -)
//   label KEY ENGLISH   the same PKLocalization on a LocalizedLabel, then SetText(ENGLISH)
//   show TEXT           a TextMeshPro label's text set to TEXT
//   scene NAME          NAME loaded in single mode; prints each active overlay canvas and its image's size
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Program
{
    private static GameObject _manager;
    private static readonly LocalizedLabel Label = new GameObject("Label").AddComponent<LocalizedLabel>();
    private static readonly TMP_Text Shown = new GameObject("Text").AddComponent<TextMeshProUGUI>();

    public static void Main(string[] args)
    {
        LoadPlugins(args.Length > 0 ? args[0] : ".");
        StartEngine();
        for (string line; (line = Console.ReadLine()) != null;)
            if (line.Trim().Length > 0) Console.WriteLine(Run(line.Trim()));
        Quit();
    }

    public static void LoadPlugins(string folder)
    {
        _manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(_manager);
        foreach (string dll in Directory.GetFiles(folder, "*.dll"))
        {
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (Exception) { continue; }   // not a plugin assembly
            foreach (Type t in types.Where(t => t.IsDefined(typeof(BepInPlugin), false)))
                _manager.AddComponent(t);
        }
    }

    // TextMeshPro's settings are ready once the engine runs.
    public static void StartEngine() => TMP_Settings.fallbackFontAssets = new List<TMP_FontAsset>();

    public static void Quit() => Object.Destroy(_manager);

    public static string Run(string line)
    {
        string[] words = line.Split(new[] { ' ' }, 3);
        string rest = line.Substring(words[0].Length).Trim();
        switch (words[0])
        {
            case "text" when words.Length == 3:
                return Localization(words[1], words[2]).GetLocalizedText();
            case "label" when words.Length == 3:
                if (Label.label == null) Label.label = Label.gameObject.AddComponent<TextMeshProUGUI>();
                Label.Localization = Localization(words[1], words[2]);
                Label.SetText(words[2]);
                return Label.label.text;
            case "show":
                Shown.text = rest;
                return Shown.text;
            case "scene" when rest.Length > 0:
                SceneManager.LoadScene(rest);
                var overlays = Object.FindObjectsOfType<Canvas>()
                    .Where(c => c.renderMode == RenderMode.ScreenSpaceOverlay)
                    .Select(c => (c.name, c.GetComponentInChildren<RawImage>()?.texture))
                    .Select(o => $"overlay {o.name} {o.texture?.width}x{o.texture?.height}").ToList();
                return overlays.Count > 0 ? string.Join(Environment.NewLine, overlays) : "no overlay";
            default:
                return "unknown command: " + line;
        }
    }

    private static PKLocalization Localization(string key, string english)
    {
        var loc = new PKLocalization { referenceEngDef = english };
        int bar = key.LastIndexOf('|');
        if (bar > 0 && int.TryParse(key.Substring(bar + 1), out int line))
        {
            loc.csvPath = key.Substring(0, bar);
            loc.csvLineIDX = line;
        }
        else if (key != "-")
            loc.propertyName = key;
        return loc;
    }
}
