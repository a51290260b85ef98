/*
 * Loads translation dictionaries from JSON files beside the plugin DLL and hooks game methods with
 * Harmony so that looked-up strings and drawn text can be replaced with Korean. It also registers
 * a Korean TMP font as a fallback and shows a credit image over the main menu. Keyed lookups go
 * through TryTranslate, which applies an entry only while its stored source still equals the
 * current text, and otherwise falls back to a source-text index built at load time. Screen text
 * goes through TryTranslateDisplay, which tries exact entries, then numbered-placeholder
 * templates, then both again with rich-text tags removed. All state is static and shared with the
 * patch classes, so Awake loads the dictionaries before it applies any hook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Prehistoric Kingdom — 한글패치.
//
// 원문이 바뀌면(게임 업데이트, 또는 이 사전이 갱신되지 않은 상태) 그 항목은 원문 그대로 내보내고
// '낡음' 으로 집계한다 — 새 원문을 번역 파일로 덮어써서 생기는 사고를 막는다.

namespace DorneTor
{
    [BepInPlugin("com.dornetor.i2.prehistorickingdom", "Prehistoric Kingdom 한글패치", "1.0.0")]
    public class HangulPatchPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; static helpers call it through ?. so they still work when it is unset.
        /// </summary>
        internal static ManualLogSource Log;

        private const string BundleName = "korean-font.bundle";

        /// <summary>
        /// The bundle is kept after its first load, so font retries never open the same file twice.
        /// </summary>
        private static AssetBundle _fontBundle;
        private static bool _fontDone;
        /// <summary>
        /// Counts EnsureFont calls. Every call is one attempt, and after 300 the font step stops
        /// for good.
        /// </summary>
        private static int _fontTries;

        /// <summary>
        /// Hits is counted by OnHit, Stale when a key exists but its source text changed, and
        /// SourceHits when the source-text index answers instead.
        /// </summary>
        internal static int Hits;
        internal static int Stale;
        internal static int SourceHits;
        /// <summary>
        /// Maps a key to [source, translation]. LoadTranslations replaces it as a whole.
        /// </summary>
        internal static Dictionary<string, string[]> Translations = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Holds one "key\tsource" line per distinct untranslated pair, with newlines written as
        /// \n.
        /// </summary>
        internal static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps source text to a translation, only for sources whose entries all agree on one
        /// translation.
        /// </summary>
        internal static Dictionary<string, string> BySource = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by "en:" plus the shown text, compared ignoring case.
        /// </summary>
        internal static Dictionary<string, string[]> DisplayTranslations = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Regex and target pairs built from display entries whose source has {n} placeholders,
        /// kept in file order.
        /// </summary>
        internal static readonly List<Tuple<Regex, string>> DisplayTemplateRules = new List<Tuple<Regex, string>>();
        internal static readonly HashSet<string> ObservedDisplay = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// While false, ObserveUntranslatedDisplay returns at once and the audit file is never
        /// reset.
        /// </summary>
        internal static readonly bool EnableDisplayAudit = false;
        private static bool _reportedHit;
        private static bool _errored;
        private static GameObject _creditGO;
        private static bool _creditFailed;
        private const string MenuScene = "MainMenu";
        private const string CreditPng = "credit-overlay.png";

        private void Awake()
        {
            // Assigned first because LoadTranslations logs through it.
            Log = Logger;
            // Dictionaries are filled before any hook exists, so the first patched call already
            // sees them.
            LoadTranslations();
            Log.LogInfo($"한글패치 — 번역 {Translations.Count}건 (기준 빌드 steam:24060362)");

            // Counts successful Patch calls over all three target groups. Zero means no
            // translation path is active.
            int patched = 0;
            try
            {
                // A failure here is only logged, and patching still runs with whatever the Reflect
                // target lists hold.
                Reflect.Resolve();
            }
            catch (Exception e)
            {
                Log.LogError($"게임 타입 탐색 실패: {e.Message}");
            }

            try
            {
                Harmony harmony = new Harmony("com.dornetor.i2.prehistorickingdom");
                // Lookup targets get a postfix, which runs after the original method.
                HarmonyMethod post = new HarmonyMethod(AccessTools.Method(typeof(LookupPatch), nameof(LookupPatch.Postfix)));
                foreach (MethodBase m in Reflect.Targets)
                {
                    // Each method is patched on its own, so one failure skips only that method.
                    try { harmony.Patch(m, postfix: post); patched++; }
                    catch (Exception e) { Log.LogWarning($"후킹 실패 {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
                }

                // GUI 텍스트 경로
                HarmonyMethod guiPre = new HarmonyMethod(AccessTools.Method(typeof(GuiPatch), nameof(GuiPatch.Prefix)));
                foreach (MethodBase m in Reflect.GuiTargets)
                {
                    try { harmony.Patch(m, prefix: guiPre); patched++; }
                    catch (Exception e) { Log.LogWarning($"GUI 후킹 실패 {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
                }

                // 화면에 직접 그려지는 문구를 가로채는 경로.
                HarmonyMethod textPre = new HarmonyMethod(AccessTools.Method(typeof(DisplayTextPatch), nameof(DisplayTextPatch.Prefix)));
                foreach (MethodBase m in Reflect.DisplayTargets)
                {
                    try { harmony.Patch(m, prefix: textPre); patched++; }
                    catch (Exception e) { Log.LogWarning($"표시 문자열 후킹 실패 {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
                }
            }
            catch (Exception e)
            {
                // Reached when building a HarmonyMethod or walking a target list throws. Hooks
                // applied before that stay in place.
                Log.LogError($"후킹 실패 — 번역이 나오지 않습니다: {e.Message}");
            }

            if (patched == 0)
                Log.LogError("후킹된 메서드가 0개입니다 — 게임 구조가 바뀌었을 수 있습니다. 번역이 나오지 않습니다.");
            else
                Log.LogInfo($"후킹 {patched}개 성공 · 원문이 바뀐 문장은 건드리지 않고 원문 그대로 내보냅니다.");

            // 폰트는 TMP_Settings 가 준비돼야만 붙는다.
            EnsureFont();
            // Subscribes to scene events so the credit overlay follows the main menu scene.
            HookCredit();
        }

        private void LoadTranslations()
        {
            // Info.Location is the plugin DLL, so every data file is looked up in the same folder.
            string dir = Path.GetDirectoryName(Info.Location);
            string json = Path.Combine(dir, "translations.json");
            if (!File.Exists(json))
            {
                Log.LogWarning($"번역 파일이 없습니다: {json}");
                // Returning here also skips the display file, so both display tables stay empty.
                return;
            }
            Translations = MiniJson.ParsePairMap(File.ReadAllText(json, Encoding.UTF8));

            // 같은 원문으로 번역이 갈리면 원문 폴백에서 뺀다.
            Dictionary<string, string> src = new Dictionary<string, string>(StringComparer.Ordinal);
            // Sources that map to more than one distinct translation, which are dropped from the
            // index.
            HashSet<string> clash = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string[]> kv in Translations)
            {
                string[] a = kv.Value;
                // Entries without both a source and a translation cannot feed the index.
                if (a == null || a.Length < 2)
                    continue;
                string o = a[0], k = a[1];
                if (string.IsNullOrEmpty(o) || string.IsNullOrEmpty(k))
                    continue;
                // The first translation seen for a source is kept. A later different one marks a
                // clash. For example, "Save"→"저장" and "Save"→"저장하기" drop "Save", while two keys
                // giving the same "저장" keep it.
                if (src.TryGetValue(o, out string was))
                {
                    if (!string.Equals(was, k, StringComparison.Ordinal))
                        clash.Add(o);
                    continue;
                }
                src[o] = k;
            }
            // Removal happens after the loop, so a clashing source is gone even if later entries
            // agree with the first one.
            foreach (string o in clash)
                src.Remove(o);
            BySource = src;
            Log.LogInfo($"원문 색인 {BySource.Count}건 (같은 원문에 번역이 갈리는 {clash.Count}건은 제외)");

            string displayJson = Path.Combine(dir, "display-translations.json");
            if (File.Exists(displayJson))
            {
                Dictionary<string, string[]> parsed = MiniJson.ParsePairMap(File.ReadAllText(displayJson, Encoding.UTF8));
                // Lookups on display strings ignore case. The exact-match step then checks the
                // stored source against the shown text, again ignoring case. Keys that differ only
                // by case share one entry, and the later one in the file is kept.
                DisplayTranslations = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string[]> kv in parsed)
                    DisplayTranslations[kv.Key] = kv.Value;
                // Iterates the parsed map rather than DisplayTranslations, so entries whose keys
                // collapse by case still each yield a template rule.
                foreach (string[] p in parsed.Values)
                {
                    Tuple<Regex, string> rule = BuildDisplayTemplateRule(p);
                    if (rule != null)
                        DisplayTemplateRules.Add(rule);
                }
            }
            else
                Log.LogWarning($"표시 문자열 번역 파일이 없습니다: {displayJson}");
            Log.LogInfo($"직접 표시 번역 {DisplayTranslations.Count}건");
            Log.LogInfo($"직접 표시 문장 틀 {DisplayTemplateRules.Count}건");
            // Runs only with the audit on, and writes a fresh header so each session starts a new
            // file.
            if (EnableDisplayAudit) ResetObservedDisplayFile();
        }

        /// <summary>키와 원문(current)으로 번역된 문자열을 찾는다. 번역이 있으면 true.</summary>
        internal static bool TryTranslate(string key, string current, out string ko)
        {
            // An empty key never matches, not even through the source-text index.
            ko = null;
            if (string.IsNullOrEmpty(key))
                return false;

            // 키가 사전에 없으면 원문 색인으로 붙인다.
            if (!Translations.TryGetValue(key, out string[] e))
            {
                // For an unknown key, the current text is looked up in BySource. Its values are
                // never empty, so a hit always returns true.
                if (!string.IsNullOrEmpty(current) && BySource.TryGetValue(current, out string direct))
                {
                    ko = direct;
                    SourceHits++;
                    return !string.IsNullOrEmpty(ko);
                }
                // Pairs are recorded only when the text has no Hangul. Missing.Add is false for a
                // repeat, so the file is rewritten only for new pairs. For example, key "UI/Start"
                // with "Start\nGame" is stored as "UI/Start\tStart\\nGame".
                if (!string.IsNullOrEmpty(current) && !ContainsHangul(current) && Missing.Add(key + "\t" + current.Replace("\n", "\\n")))
                    DumpMissingThrottled();   // 한글이 보이면 이미 번역된 값
                return false;
            }
            if (e == null || e.Length < 2)
                return false;

            // 원문이 바뀌지 않았을 때만 적용. 바뀌었다면 게임 쪽 문장이 달라진 것.
            if (!string.IsNullOrEmpty(current) && !string.Equals(current, e[0], StringComparison.Ordinal))
            {
                // For example, with an entry ["Build","건설"] while the game now shows "Build Mode",
                // the count goes up and false leaves the English text on screen.
                Stale++;
                return false;
            }

            // With null or empty current the source check above is skipped, and the stored
            // translation is used as is.
            ko = e[1];
            return !string.IsNullOrEmpty(ko);
        }

        /// <summary>
        /// 화면 문자열은 원문으로 찾는다.
        /// 원문에 마크업이 섞여 있으면 마크업을 걷어낸 문구로 한 번 더 찾는다.
        /// </summary>
        internal static bool TryTranslateDisplay(string current, out string ko)
        {
            // Order matters: an exact entry beats a template, and the raw text beats its
            // tag-stripped form.
            ko = null;
            if (string.IsNullOrEmpty(current)) return false;
            if (TryTranslateDisplayExact(current, out ko)) return true;
            if (TryTranslateDisplayTemplate(current, out ko)) return true;
            // Without a '<' there is no tag to strip, so a second round could not differ.
            if (current.IndexOf('<') < 0) return false;

            // For example, "<b>Play</b>" becomes "Play" and is looked up again by exact entry and
            // template.
            string normalized = StripRichText(current).Trim();
            if (string.Equals(normalized, current, StringComparison.Ordinal)) return false;
            return TryTranslateDisplayExact(normalized, out ko) || TryTranslateDisplayTemplate(normalized, out ko);
        }

        private static bool TryTranslateDisplayExact(string current, out string ko)
        {
            ko = null;
            // Entry keys carry an "en:" prefix, so the lookup adds it to the shown text.
            if (!DisplayTranslations.TryGetValue("en:" + current, out string[] e)) return false;
            if (e == null || e.Length < 2) return false;
            // The stored source must also equal the text, ignoring case, before the entry applies.
            if (!string.Equals(e[0], current, StringComparison.OrdinalIgnoreCase)) return false;
            // A translation identical to the input is treated as none, so callers don't count a
            // change that didn't happen.
            if (string.IsNullOrEmpty(e[1]) || string.Equals(e[1], current, StringComparison.Ordinal)) return false;
            ko = e[1];
            return true;
        }

        private static Tuple<Regex, string> BuildDisplayTemplateRule(string[] pair)
        {
            if (pair == null || pair.Length < 2) return null;
            string source = pair[0];
            string target = pair[1];
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target)) return null;
            // Entries without {n} tokens only serve exact lookup, so they get no rule.
            MatchCollection tokens = Regex.Matches(source, @"\{([0-9]+)\}");
            if (tokens.Count == 0) return null;
            // The whole source is escaped first, and each escaped token is then swapped for a lazy
            // named group. For example, "Day {0} of {1}" in effect becomes ^Day (?<p0>.+?) of
            // (?<p1>.+?)$.
            string pattern = Regex.Escape(source);
            foreach (Match m in tokens)
            {
                string index = m.Groups[1].Value;
                pattern = pattern.Replace(Regex.Escape(m.Value), "(?<p" + index + ">.+?)");
            }
            // Anchored, so the whole text must match. Unlike exact lookup there is no IgnoreCase,
            // so template matching is case-sensitive.
            return Tuple.Create(new Regex("^" + pattern + "$", RegexOptions.CultureInvariant | RegexOptions.Compiled), target);
        }

        private static bool TryTranslateDisplayTemplate(string current, out string ko)
        {
            ko = null;
            // The first rule that matches decides the outcome. Later rules are not tried even when
            // that rule then fails.
            foreach (Tuple<Regex, string> rule in DisplayTemplateRules)
            {
                Match m = rule.Item1.Match(current);
                if (!m.Success) continue;
                string value = rule.Item2;
                MatchCollection tokens = Regex.Matches(value, @"\{([0-9]+)\}");
                foreach (Match tm in tokens)
                {
                    string index = tm.Groups[1].Value;
                    Group g = m.Groups["p" + index];
                    // A target token with no matching source group ends the search with false.
                    if (!g.Success) return false;
                    // For example, target "{1}일 중 {0}일째" on "Day 3 of 10" gives "10일 중 3일째".
                    value = value.Replace(tm.Value, g.Value);
                }
                // A result equal to the input counts as no translation.
                if (string.IsNullOrEmpty(value) || string.Equals(value, current, StringComparison.Ordinal)) return false;
                ko = value;
                return true;
            }
            return false;
        }

        internal static string StripRichText(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            bool inTag = false;
            // Everything from a '<' through the next '>' is skipped, and a '<' with no later '>'
            // drops the rest of the string.
            foreach (char ch in value)
            {
                if (ch == '<') { inTag = true; continue; }
                if (inTag)
                {
                    if (ch == '>') inTag = false;
                    continue;
                }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        internal static bool ContainsHangul(string value)
        {
            // Tests only the precomposed Hangul syllable range '가' to '힣'. Loose jamo do not
            // count.
            return !string.IsNullOrEmpty(value) && value.Any(ch => (ch >= '가' && ch <= '힣'));
        }

        /// <summary>
        /// Observe untranslated visible strings without changing behavior.
        /// </summary>
        internal static void ObserveUntranslatedDisplay(string current)
        {
            if (!EnableDisplayAudit) return;
            if (string.IsNullOrWhiteSpace(current)) return;
            string source = StripRichText(current).Trim();
            // Keeps only stripped text of 2 to 2000 characters that contains at least one ASCII
            // letter.
            if (source.Length < 2 || source.Length > 2000 || !source.Any(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')))
                return;
            if (ContainsHangul(source)) return;
            // Each distinct source is written once per session.
            if (!ObservedDisplay.Add(source)) return;
            try
            {
                string file = Path.Combine(Path.GetDirectoryName(typeof(HangulPatchPlugin).Assembly.Location), "observed-display-strings.txt");
                // The registered state comes from the source-text index, not from the display
                // tables.
                bool registered = BySource.TryGetValue(source, out string translation);
                string state = registered ? "registered" : "unregistered";
                // Three tab-separated columns, matching the header written by
                // ResetObservedDisplayFile.
                string row = state + "\t" + EscapeDiagnostic(source) + "\t" + EscapeDiagnostic(registered ? translation : "");
                File.AppendAllText(file, row + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Log?.LogWarning($"직접 표시 문자열을 남기지 못했습니다: {e.Message}");
            }
        }

        private static void ResetObservedDisplayFile()
        {
            try
            {
                string file = Path.Combine(Path.GetDirectoryName(typeof(HangulPatchPlugin).Assembly.Location), "observed-display-strings.txt");
                File.WriteAllText(file, "state\tsource\tregistered_translation" + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Log?.LogWarning($"직접 표시 진단 파일을 준비하지 못했습니다: {e.Message}");
            }
        }

        private static string EscapeDiagnostic(string value)
        {
            // Escapes tabs and line breaks so that each row stays on one line with exactly three
            // columns.
            return (value ?? "").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        internal static void OnHit()
        {
            // 첫 번역 시점에도 폰트를 한 번 더 확인한다.
            EnsureFont();

            // A progress line is logged once every 200 applied translations.
            Hits++;
            if (Hits % 200 == 0)
                Log?.LogInfo($"한글패치 진행 — 적용 {Hits}건 · 사전에 없는 키 {Missing.Count}종");
            if (!_reportedHit)
            {
                _reportedHit = true;
                Log?.LogInfo("첫 번역이 적용됐습니다 — 후킹이 실제로 동작합니다.");
            }
        }

        internal static void ReportErrorOnce(Exception e)
        {
            // Only the first exception of the session is logged. Later ones pass silently.
            if (_errored) return;
            _errored = true;
            Log?.LogError($"번역 적용 중 오류(이후 같은 오류는 표시하지 않습니다): {e}");
        }

        /// <summary>
        /// 번들의 한글 폰트 에셋을 TMP 폴백 폰트로 등록한다.
        /// </summary>
        internal static void EnsureFont()
        {
            if (_fontDone)
                return;
            // TMP 가 준비될 때까지 재시도하고, 한계를 넘으면 로그를 남기고 멈춘다.
            if (++_fontTries > 300)
            {
                // Retries are counted per call, from Awake and from each hit, not by time.
                _fontDone = true;
                Log?.LogError("TMP 가 끝내 준비되지 않아 폰트를 붙이지 못했습니다 — 글자가 □ 로 보입니다.");
                return;
            }
            try
            {
                // EnsureFontCore returns false only while the TMP fallback list is null. Every
                // other outcome ends the retries, including errors.
                _fontDone = EnsureFontCore();
            }
            catch (Exception e)
            {
                _fontDone = true;
                Log?.LogError($"폰트 준비 중 오류: {e}");
            }
        }

        private static bool EnsureFontCore()
        {
            if (TMP_Settings.fallbackFontAssets == null)
                return false;

            string bundlePath = Path.Combine(Path.GetDirectoryName(typeof(HangulPatchPlugin).Assembly.Location), BundleName);
            if (!File.Exists(bundlePath))
            {
                Log?.LogError($"한글 폰트 번들이 없습니다: {bundlePath} — 글자가 □ 로 보입니다.");
                return true;
            }

            // A failed load leaves the field null but returns true, so it is not retried.
            if (_fontBundle == null)
            {
                _fontBundle = AssetBundle.LoadFromFile(bundlePath);
                if (_fontBundle == null)
                {
                    Log?.LogError("폰트 번들을 열지 못했습니다 (같은 번들이 이미 로드됐을 수 있습니다).");
                    return true;
                }
            }

            TMP_FontAsset[] got = _fontBundle.LoadAllAssets<TMP_FontAsset>();
            if (got == null || got.Length == 0)
            {
                Log?.LogError("폰트 번들 안에 TMP 폰트 에셋이 없습니다 — 글자가 □ 로 보입니다.");
                return true;
            }
            // Sorting by name keeps the fallback order the same whatever order the bundle returns.
            Array.Sort(got, (a, b) => string.CompareOrdinal(a.name, b.name));

            int added = 0;
            foreach (TMP_FontAsset fa in got)
            {
                // Fallbacks are not searched, so the asset itself must draw '한'. tryAddCharacter
                // lets a dynamic atlas add the glyph during the check.
                if (!fa.HasCharacter('한', searchFallbacks: false, tryAddCharacter: true))
                {
                    Log?.LogWarning($"'{fa.name}' 에서 '한' 이 그려지지 않아 건너뜁니다 (모드 {fa.atlasPopulationMode})");
                    continue;
                }
                // The Contains check keeps repeated runs from adding the same asset twice.
                if (!TMP_Settings.fallbackFontAssets.Contains(fa))
                {
                    TMP_Settings.fallbackFontAssets.Add(fa);
                    added++;
                    Log?.LogInfo($"한글 폰트 폴백 등록: '{fa.name}' (자족 '{fa.faceInfo.familyName}', " +
                                $"아틀라스 {fa.atlasWidth}x{fa.atlasHeight})");
                }
            }

            if (added == 0)
            {
                Log?.LogError("폰트 번들은 열렸지만 한글이 나오는 에셋이 없습니다 — 글자가 □ 로 보입니다.");
                return true;
            }
            Log?.LogInfo($"한글 폰트 {added}개 준비 완료.");
            return true;
        }

        private void OnDestroy()
        {
            if (Log == null)
                return;
            // Prints the session totals, including call counters kept by the patch classes.
            Log.LogInfo($"한글패치 종료 — 적용 {Hits}건 · 원문변경으로 건너뜀 {Stale}건 " +
                        $"· 사전에 없는 키 {Missing.Count}종 · 조회 후킹 {LookupPatch.Calls}회" +
                        $"(loc 못 찾음 {LookupPatch.NoLoc}회) · GUI 후킹 {GuiPatch.Calls}회 " +
                        $"· 직접 표시 후킹 {DisplayTextPatch.Calls}회({DisplayTextPatch.Hits}건 적용) " +
                        $"· 원문 폴백 {SourceHits}건");
            // Writes the missing-key file one last time so the final set is on disk.
            if (Missing.Count > 0)
                DumpMissing();
        }

        // ══════════════════════════════════════════════
        //  제작자 표기를 메인화면에 얹는다
        // ══════════════════════════════════════════════

        /// <summary>
        /// 메인화면 씬이 로드돼 있는 동안에만 제작자 표기 이미지를 보인다.
        /// 게임 글자 경로는 손대지 않는다.
        /// </summary>
        private static void HookCredit()
        {
            if (string.IsNullOrEmpty(MenuScene))
                return;
            // Both loading and unloading rerun the check, so the overlay hides when the menu scene
            // goes away. The handlers stay subscribed for the whole session.
            SceneManager.sceneLoaded += (Scene s, LoadSceneMode m) => SyncCredit();
            SceneManager.sceneUnloaded += (Scene s) => SyncCredit();
        }

        private static void SyncCredit()
        {
            try
            {
                Scene menu = SceneManager.GetSceneByName(MenuScene);
                bool wanted = menu.isLoaded;
                // The overlay is built lazily, the first time the menu scene is seen loaded.
                if (wanted && _creditGO == null)
                    BuildCredit();
                if (_creditGO != null)
                    _creditGO.SetActive(wanted);
            }
            catch (Exception e)
            {
                if (!_creditFailed)
                {
                    // This flag also stops BuildCredit from trying again later.
                    _creditFailed = true;
                    Log?.LogWarning($"크레딧 표시 중 오류: {e.Message}");
                }
            }
        }

        private static void BuildCredit()
        {
            if (_creditFailed)
                return;
            string path = Path.Combine(Path.GetDirectoryName(typeof(HangulPatchPlugin).Assembly.Location), CreditPng);
            if (!File.Exists(path))
            {
                _creditFailed = true;
                Log?.LogWarning($"크레딧 이미지가 없습니다: {path}");
                return;
            }
            byte[] png = File.ReadAllBytes(path);
            // A 2x2 starting texture is enough, since LoadImage resizes it to the PNG.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, png))
            {
                _creditFailed = true;
                Log?.LogWarning("크레딧 이미지를 읽지 못했습니다");
                return;
            }
            tex.wrapMode = TextureWrapMode.Clamp;

            _creditGO = new GameObject("HangulPatchCredit");
            // Kept across scene loads, so SyncCredit only toggles it and never builds it twice.
            Object.DontDestroyOnLoad(_creditGO);
            Canvas canvas = _creditGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above overlay canvases that have a lower
            // order.
            canvas.sortingOrder = 30000;

            GameObject image = new GameObject("Overlay");
            image.transform.SetParent(_creditGO.transform, false);
            RawImage overlay = image.AddComponent<RawImage>();
            overlay.texture = tex;
            // Clicks pass through the image to the menu below.
            overlay.raycastTarget = false;
            RectTransform rt = overlay.rectTransform;
            // Anchors and offsets stretch the image over the full screen without keeping its
            // aspect ratio.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            Log?.LogInfo($"제작자 표기를 메인화면에 얹었습니다 ({tex.width}x{tex.height}).");
        }

        private static void DumpMissingThrottled()
        {
            // 새 키가 생길 때마다 파일을 다시 쓴다.
            if (Missing.Count > _dumpedAt)
            {
                _dumpedAt = Missing.Count;
                DumpMissing();
            }
        }

        private static int _dumpedAt;

        private static void DumpMissing()
        {
            try
            {
                // The whole file is rewritten in ordinal order each time, not appended to.
                File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(HangulPatchPlugin).Assembly.Location), "missing-keys.txt"),
                                   Missing.OrderBy(s => s, StringComparer.Ordinal), Encoding.UTF8);
            }
            catch (Exception e)
            {
                Log?.LogWarning($"미수집 키를 남기지 못했습니다: {e.Message}");
            }
        }
    }
}
