/*
 * Finds the game's localization types by reflection and turns Korean text into what players see
 * through three Harmony-style patches. Reflect.Resolve must run before patching. It fills static
 * method lists and FieldInfo handles that the patch classes read later. LookupPatch rewrites
 * strings returned by lookup methods, using a key built by KeyOf from a PKLocalization object
 * found nearby. GuiPatch rewrites the first SetText argument of widgets that carry such an object.
 * DisplayTextPatch matches raw TextMeshPro text through HangulPatchPlugin. MiniJson parses a flat
 * object whose keys map to string pairs, and each patch sends its exceptions to ReportErrorOnce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DorneTor
{
    // =====================================================================
    // Prehistoric Kingdom 한글화 — BepInEx + Harmony
    //
    //   1. 조회 경로(LookupPatch, 후위 패치)
    //      PK* Localiz* 타입의 GetLocalizedText / GetLocalizedDescriptionText /
    //      GetEnglishText / GetTranslation 반환값을 키 기준 한글로 바꾼다
    //   2. GUI 경로(GuiPatch, 전위 패치)
    //      Localization 필드를 가진 타입의 SetText(string, …) 입력을 키 기준으로 치환한다
    //   3. 직접 표시 경로(DisplayTextPatch, 전위 패치)
    //      TMP_Text 의 text 세터와 SetText(string, …) 입력을 원문 매칭으로 치환한다
    // =====================================================================
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "PrehistoricKingdom.HangulPatch";
        public const string PLUGIN_NAME = "PrehistoricKingdom.HangulPatch";
        public const string PLUGIN_VERSION = "1.0.0";
    }

    // 런타임 리플렉션으로 게임 타입을 찾는다
    internal static class Reflect
    {
        /// <summary>
        /// Stays null when PKLocalization is absent, and the GUI scan then records nothing. Each
        /// FieldInfo below can be null on its own, and KeyOf checks each one before use.
        /// </summary>
        internal static Type LocalizationType;
        internal static FieldInfo FieldPropertyName;
        internal static FieldInfo FieldCsvPath;
        internal static FieldInfo FieldCsvLine;
        internal static FieldInfo FieldRefEng;
        internal static FieldInfo AssetLocalization;

        // 조회 경로 후보 메서드 (반환이 문자열인 것들)
        internal static readonly List<MethodBase> Targets = new List<MethodBase>();
        // GUI 메서드: Localization 필드를 가진 타입의 SetText 오버로드
        internal static readonly List<MethodBase> GuiTargets = new List<MethodBase>();

        // Localization 필드를 가진 타입 → 그 필드 (타입 이름 접두와 무관하게 수집)
        internal static readonly Dictionary<Type, FieldInfo> LocFieldByType = new Dictionary<Type, FieldInfo>();
        // TMP_Text 에 실제로 표시되는 텍스트를 받는 목표
        internal static readonly List<MethodBase> DisplayTargets = new List<MethodBase>();

        private const string TypeNamePrefix = "PK";

        /// <summary>
        /// Only appends to the lists and never clears them, so a second call would add each target
        /// again.
        /// </summary>
        internal static void Resolve()
        {
            // Matches the simple assembly name among assemblies already loaded. If none matches,
            // the method logs an error and returns, leaving every list empty.
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            // Returns the first type whose simple name matches, whatever its namespace. It is only
            // called after asm has been checked for null.
            Type Find(string simpleName) =>
                asm.GetTypes().FirstOrDefault(t => t.Name == simpleName);

            if (asm == null)
            {
                HangulPatchPlugin.Log?.LogError("Assembly-CSharp 을 찾지 못했습니다.");
                return;
            }

            LocalizationType = Find("PKLocalization");
            var assetType = Find("PKLocalizationAsset");

            if (LocalizationType != null)
            {
                FieldPropertyName = AccessTools.Field(LocalizationType, "propertyName");
                FieldCsvPath = AccessTools.Field(LocalizationType, "csvPath");
                FieldCsvLine = AccessTools.Field(LocalizationType, "csvLineIDX");
                FieldRefEng = AccessTools.Field(LocalizationType, "referenceEngDef");
            }
            if (assetType != null)
            {
                AssetLocalization = AccessTools.Field(assetType, "Localization");
            }

            // 조회 경로: PK 로 시작하고 Localiz 를 포함하는 타입의 문자열 조회 메서드
            foreach (var t in asm.GetTypes())
            {
                string n = t.Name;
                // Both checks are ordinal and case-sensitive. "PKLocalizationAsset" passes, but a
                // name containing only "localiz" in lower case is skipped.
                if (!n.StartsWith(TypeNamePrefix, StringComparison.Ordinal)) continue;
                if (n.IndexOf("Localiz", StringComparison.Ordinal) < 0) continue;

                foreach (var m in AccessTools.GetDeclaredMethods(t))
                {
                    // Only methods declared on the type itself are scanned, so an inherited method
                    // is counted once, on its own type. Abstract or open generic methods have no
                    // body to patch and are skipped.
                    if (m.ReturnType != typeof(string)) continue;
                    if (m.Name != "GetLocalizedText" && m.Name != "GetLocalizedDescriptionText"
                        && m.Name != "GetEnglishText" && m.Name != "GetTranslation") continue;
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    Targets.Add(m);
                }
            }

            // GUI 경로: Localization 필드(PKLocalization 형)를 가진 타입의
            // 첫 인자가 문자열인 SetText 오버로드를 대상으로 한다.
            foreach (var t in asm.GetTypes())
            {
                // Only types that declare or expose a field named Localization are recorded. The
                // field must also be of PKLocalization or a subtype, so an unrelated field with
                // the same name is ignored. An abstract base is kept: the widgets built on it
                // inherit its SetText, which is patched where it is declared.
                if (t.ContainsGenericParameters) continue;
                var f = t.GetField("Localization",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f == null || LocalizationType == null
                    || !LocalizationType.IsAssignableFrom(f.FieldType)) continue;
                // GuiPatch looks up the exact runtime type of the instance. This map must
                // therefore hold every widget type that exposes the field, not only the type that
                // declares SetText.
                LocFieldByType[t] = f;
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                {
                    if (m.Name != "SetText" || m.IsAbstract) continue;
                    var ps = m.GetParameters();
                    // The prefix rewrites argument zero, so only overloads whose first parameter
                    // is a string qualify.
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                    GuiTargets.Add(m);
                }
            }

            // 표시 층 목표: TMP_Text.text 속성 세터와 첫 인자가 문자열인 SetText 오버로드
            {
                // AccessTools.PropertySetter gives null if TMP_Text has no text setter, and in
                // that case nothing is added.
                var setter = AccessTools.PropertySetter(typeof(TMP_Text), "text");
                if (setter != null) DisplayTargets.Add(setter);
                // Only SetText overloads declared on TMP_Text itself are collected.
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(TMP_Text)))
                {
                    if (m.Name != "SetText") continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    DisplayTargets.Add(m);
                }
            }

            HangulPatchPlugin.Log?.LogInfo(
                $"타입 탐색 — Localization={LocalizationType != null} Asset={assetType != null} " +
                $"조회 {Targets.Count}개 · GUI {GuiTargets.Count}개 " +
                $"· 직접 표시 {DisplayTargets.Count}개 " +
                $"(Localization 필드를 가진 타입 {LocFieldByType.Count}개)");
            // Only logs; Resolve still finishes. Without propertyName, KeyOf returns null for
            // every object, so key-based translation cannot work.
            if (FieldPropertyName == null || FieldCsvPath == null || FieldCsvLine == null)
            {
                HangulPatchPlugin.Log?.LogError(
                    "PKLocalization 의 propertyName/csvPath/csvLineIDX 를 찾지 못했습니다 — 키를 만들 수 없습니다.");
            }
        }

        // PKLocalization → 키
        // 최상위 키: propertyName. 비어 있으면 csvPath|csvLineIDX → 최후에 영문 기준문 'en:' 폴백 키
        internal static string KeyOf(object loc, string english)
        {
            // Keys are tried in order. For example, propertyName "Title" gives "Title". An empty
            // propertyName with csvPath "ui.csv" and csvLineIDX 12 gives "ui.csv|12". With both
            // empty, referenceEngDef "Save" gives "en:Save". If that is empty too, the english
            // argument is used, and a null english gives "en:".
            if (loc == null || FieldPropertyName == null) return null;
            var propertyName = FieldPropertyName.GetValue(loc) as string;
            if (!string.IsNullOrEmpty(propertyName)) return propertyName;
            var csv = FieldCsvPath != null ? FieldCsvPath.GetValue(loc) as string ?? "" : "";
            if (!string.IsNullOrEmpty(csv))
            {
                // Convert.ToInt32 accepts whatever boxed numeric value the field holds. Without
                // the field, the index is 0.
                int idx = FieldCsvLine != null ? Convert.ToInt32(FieldCsvLine.GetValue(loc)) : 0;
                return csv + "|" + idx;
            }
            var refEng = FieldRefEng != null ? FieldRefEng.GetValue(loc) as string : null;
            return "en:" + (!string.IsNullOrEmpty(refEng) ? refEng : english ?? "");
        }
    }

    // -------------------------------------------------------------------
    // 조회 경로: 반환된 영문을 한글로 바꾼다.
    // PKLocalization 은 인스턴스·인자(PKLocalizationAsset 의 Localization 필드 포함)에서 찾는다.
    internal static class LookupPatch
    {
        // 진단 카운터
        internal static int Calls, NoLoc;
        /// <summary>
        /// A single cap of 20 diagnostic lines, shared by the no-object log and the key log.
        /// </summary>
        private static int _sampled;

        /// <summary>
        /// Runs after the original method, so __result holds the game's own text before it is
        /// replaced.
        /// </summary>
        internal static void Postfix(object __instance, object[] __args, ref string __result)
        {
            try
            {
                Calls++;
                HangulPatchPlugin.EnsureFont();

                object loc = null;
                // Sources for the localization object, first match wins: the instance as a
                // PKLocalizationAsset, then the first asset among the arguments, then a
                // PKLocalization argument, then the instance itself.
                if (__instance != null && Reflect.AssetLocalization != null
                    && Reflect.AssetLocalization.DeclaringType.IsInstanceOfType(__instance))
                    loc = Reflect.AssetLocalization.GetValue(__instance);

                if (loc == null && __args != null && Reflect.AssetLocalization != null)
                {
                    var asset = __args.FirstOrDefault(a =>
                        a != null && Reflect.AssetLocalization.DeclaringType.IsInstanceOfType(a));
                    if (asset != null) loc = Reflect.AssetLocalization.GetValue(asset);
                }
                if (loc == null && __args != null && Reflect.LocalizationType != null)
                    loc = __args.FirstOrDefault(a =>
                        a != null && Reflect.LocalizationType.IsInstanceOfType(a));
                if (loc == null && Reflect.LocalizationType != null
                    && Reflect.LocalizationType.IsInstanceOfType(__instance))
                    loc = __instance;

                // With no localization object, the returned text itself is looked up in BySource.
                // A hit returns at once, so only misses reach the diagnostic sample.
                if (loc == null)
                {
                    NoLoc++;
                    string viaSource;
                    if (!string.IsNullOrEmpty(__result)
                        && HangulPatchPlugin.BySource.TryGetValue(__result, out viaSource)
                        && !string.IsNullOrEmpty(viaSource))
                    {
                        __result = viaSource;
                        HangulPatchPlugin.SourceHits++;
                        HangulPatchPlugin.OnHit();
                        return;
                    }
                    if (_sampled < 20)
                    {
                        _sampled++;
                        HangulPatchPlugin.Log?.LogInfo(
                            $"[진단] loc 없음 — instance={__instance?.GetType().Name ?? "null"} " +
                            $"args={(__args == null ? 0 : __args.Length)} 결과={Trim(__result)}");
                    }
                    return;
                }

                string key = Reflect.KeyOf(loc, __result);
                if (_sampled < 20)
                {
                    _sampled++;
                    HangulPatchPlugin.Log?.LogInfo($"[진단] 키='{key}' 결과={Trim(__result)}");
                }

                string ko;
                // When TryTranslate fails, __result keeps the game's text.
                if (!HangulPatchPlugin.TryTranslate(key, __result, out ko)) return;
                __result = ko;
                HangulPatchPlugin.OnHit();
            }
            catch (Exception e) { HangulPatchPlugin.ReportErrorOnce(e); }
        }

        /// <summary>
        /// Shortens text for logs. A 50-character string becomes its first 40 characters plus an
        /// ellipsis, newlines become the two characters \n, the result is quoted, and null prints
        /// (null).
        /// </summary>
        private static string Trim(string s) =>
            s == null ? "(null)" : "'" + (s.Length > 40 ? s.Substring(0, 40) + "…" : s).Replace("\n", "\\n") + "'";
    }

    // -------------------------------------------------------------------
    // GUI 경로: Localization 필드를 가진 위젯의 SetText 입력을 키 기준으로 교체한다.
    internal static class GuiPatch
    {
        internal static int Calls;
        private static int _sampled;

        /// <summary>
        /// Runs before SetText, and __0 is its first argument by reference. Replacing it means the
        /// widget stores and shows the Korean text instead of the English.
        /// </summary>
        internal static void Prefix(object __instance, ref string __0)
        {
            try
            {
                Calls++;
                HangulPatchPlugin.EnsureFont();
                if (__instance == null) return;
                FieldInfo locField;
                // Instances whose runtime type was not recorded by Resolve pass through unchanged.
                if (!Reflect.LocFieldByType.TryGetValue(__instance.GetType(), out locField)) return;
                string key = Reflect.KeyOf(locField.GetValue(__instance), __0);

                // Cap of 8 diagnostic lines, counted separately from LookupPatch.
                if (_sampled < 8)
                {
                    _sampled++;
                    HangulPatchPlugin.Log?.LogInfo(
                        $"[진단:GUI] {__instance.GetType().Name} 키='{key}' 원문='{(__0 ?? "").Replace("\n", "\\n")}'");
                }

                string ko;
                if (!HangulPatchPlugin.TryTranslate(key, __0, out ko)) return;
                __0 = ko;
                HangulPatchPlugin.OnHit();
            }
            catch (Exception e) { HangulPatchPlugin.ReportErrorOnce(e); }
        }
    }

    // -------------------------------------------------------------------
    // 직접 표시 경로: TMP_Text 의 text 세터를 통과하는 텍스트를 표시값 그대로 매칭해 번역으로 치환한다.
    internal static class DisplayTextPatch
    {
        internal static int Calls;
        internal static int Hits;

        /// <summary>
        /// No instance or key is available here. Matching relies only on the text passed to the
        /// setter or SetText, and misses are passed to ObserveUntranslatedDisplay.
        /// </summary>
        internal static void Prefix(ref string __0)
        {
            try
            {
                Calls++;
                string ko;
                if (!HangulPatchPlugin.TryTranslateDisplay(__0, out ko))
                {
                    HangulPatchPlugin.ObserveUntranslatedDisplay(__0);
                    return;
                }
                __0 = ko;
                Hits++;
                HangulPatchPlugin.OnHit();
            }
            catch (Exception e) { HangulPatchPlugin.ReportErrorOnce(e); }
        }
    }

    // -------------------------------------------------------------------
    // 최소 JSON 파서: 문자열 키 → 문자열 배열(앞 두 요소) 맵
    internal static class MiniJson
    {
        // {"키":["값1","값2"],...} 형태
        public static Dictionary<string, string[]> ParsePairMap(string text)
        {
            // Reads until the first unexpected token and returns the entries parsed so far. Commas
            // are skipped wherever they appear, and a repeated key keeps its last value. For
            // example, {"a":["x","y","z"],"b":["q"]} yields a mapped to [x,y], and b is dropped
            // for having fewer than two strings. Non-string array elements stop the parse.
            var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
            int i = 0;
            SkipWs(text, ref i);
            if (i >= text.Length || text[i] != '{') return map;
            i++;
            while (true)
            {
                SkipWs(text, ref i);
                if (i >= text.Length || text[i] == '}') break;
                if (text[i] == ',') { i++; continue; }
                if (text[i] != '"') return map;
                string key = ReadString(text, ref i);
                SkipWs(text, ref i);
                if (i >= text.Length || text[i] != ':') return map;
                i++;
                SkipWs(text, ref i);
                if (i >= text.Length || text[i] != '[') return map;
                i++;
                var arr = new List<string>();
                while (true)
                {
                    SkipWs(text, ref i);
                    if (i >= text.Length) return map;
                    if (text[i] == ']') { i++; break; }
                    if (text[i] == ',') { i++; continue; }
                    if (text[i] != '"') return map;
                    arr.Add(ReadString(text, ref i));
                }
                // Only the first two strings are kept, and extra elements are ignored.
                if (arr.Count >= 2) map[key] = new[] { arr[0], arr[1] };
            }
            return map;
        }

        /// <summary>
        /// Treats only space, tab, carriage return and line feed as whitespace.
        /// </summary>
        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        /// <summary>
        /// Expects i to sit on the opening quote and leaves i just past the closing quote. An
        /// unterminated string reads to the end of the text.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            i++; // opening quote
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    switch (s[i])
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case '/': sb.Append('/'); break;
                        case '\\': sb.Append('\\'); break;
                        case '"': sb.Append('"'); break;
                        case 'u':
                            if (i + 4 < s.Length)
                            {
                                sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16));
                                i += 4;
                            }
                            break;
                        // Any other escaped character is kept without its backslash, so \x becomes
                        // x.
                        default: sb.Append(s[i]); break;
                    }
                }
                else sb.Append(s[i]);
                i++;
            }
            i++; // closing quote
            return sb.ToString();
        }
    }
}
