// Stand-in for the game's own types in Assembly-CSharp, not the game: only the localization
// members that the plugin reads and hooks. The English stands in for the game's CSV lookup.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class PKLocalization
{
    public string propertyName;
    public string csvPath;
    public int csvLineIDX;
    public string referenceEngDef;

    // Not inlined, so that the plugin's Harmony patches reach every caller; the same below.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizedText() => referenceEngDef;
}

public class PKLocalizationAsset
{
    public PKLocalization Localization;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizedText() => Localization.referenceEngDef;
}

// The base of the UI widgets that show a localized text on their TextMeshPro label.
public abstract class LocalizedWidget : MonoBehaviour
{
    public PKLocalization Localization;
    public TMP_Text label;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string value) => label.SetText(value);
}

public class LocalizedLabel : LocalizedWidget { }
