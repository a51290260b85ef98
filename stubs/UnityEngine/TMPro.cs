// Stand-in for TextMeshPro (TMPro), not TextMeshPro itself: a label keeps its text and draws
// nothing; a font asset knows the characters that its bundle line lists.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public abstract class TMP_Text : MonoBehaviour
    {
        private string m_text;

        // Not inlined, so that a Harmony patch on these reaches every caller.
        public string text
        {
            get => m_text;
            [MethodImpl(MethodImplOptions.NoInlining)] set => m_text = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText) => m_text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text { }

    // Null until the game starts its engine, as TextMeshPro's settings are before they load.
    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; }
    }

    public enum AtlasPopulationMode { Static }

    public class TMP_FontAsset : Object
    {
        private readonly string _characters;

        internal TMP_FontAsset(string name, string characters)
        {
            this.name = name;
            _characters = characters;
            faceInfo = new FaceInfo { familyName = name };
        }

        public FaceInfo faceInfo { get; }
        public AtlasPopulationMode atlasPopulationMode { get; }
        public int atlasWidth { get; }
        public int atlasHeight { get; }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            _characters.IndexOf(character) >= 0;
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
    }
}
