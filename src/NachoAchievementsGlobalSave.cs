/*
 * Builds and runs an in-game debug overlay for the achievements mod. DebugMenu is a static class
 * that holds the single panel object, a visibility flag and a rolling log buffer. Opening the
 * panel finds or creates a Canvas, lays out fixed labels and attaches a DebugMenuUpdater, which
 * owns the live log text. Each frame the updater copies the log buffer into that text and polls
 * keys 1 to 8, passing the number to ExecuteCommand. Commands read the shared achievements
 * dictionary through GlobalSavePlugin, call NachoAchievements methods by name through AccessTools,
 * and report through AddLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace NachoAchievementsGlobalSave
{
    // ============================================================================
    // DEBUG MENU
    // ============================================================================
    public static class DebugMenu
    {
        /// <summary>
        /// Root of the panel. While it is non-null the panel exists, and OpenDebugMenu uses it as
        /// the guard against building a second copy.
        /// </summary>
        private static GameObject _debugMenuObject = null;
        /// <summary>
        /// Decides whether ToggleDebugMenu closes or opens. Only OpenDebugMenu and CloseDebugMenu
        /// change it.
        /// </summary>
        private static bool _isVisible = false;
        /// <summary>
        /// Shared log buffer that DebugMenuUpdater reads every frame. It lives beyond
        /// CloseDebugMenu but is cleared on each open.
        /// </summary>
        private static List<string> _logMessages = new List<string>();
        /// <summary>
        /// Upper bound on buffered entries. AddLog drops the oldest entry once the bound is passed,
        /// so at most ten lines are shown.
        /// </summary>
        private const int MAX_LOG_LINES = 10;

        public static void ToggleDebugMenu()
        {
            if (_isVisible)
                CloseDebugMenu();
            else
                OpenDebugMenu();
        }

        public static void OpenDebugMenu()
        {
            // Returning early stops a second open from stacking another panel on the canvas; the
            // visibility flag is left as it was.
            if (_debugMenuObject != null) return;
            _isVisible = true;
            // Clearing the buffer before the first AddLog means each open starts with only the
            // opening message.
            _logMessages.Clear();
            AddLog("디버그 메뉴 열림 (F9로 닫기)");

            // Reuses the first Canvas found in the scene. Only when none exists is a screen-space
            // overlay canvas built, with a raycaster and scaler.
            var canvas = UnityEngine.Object.FindObjectOfType<Canvas>();
            if (canvas == null)
            {
                var canvasGo = new GameObject("DebugCanvas");
                canvas = canvasGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this overlay canvas above overlay canvases that use a
                // lower order.
                canvas.sortingOrder = 9999;
                canvasGo.AddComponent<CanvasScaler>();
                canvasGo.AddComponent<GraphicRaycaster>();
            }

            // Main container
            _debugMenuObject = new GameObject("DebugMenu");
            // Passing false keeps the local layout values set below instead of preserving the new
            // object's world position.
            _debugMenuObject.transform.SetParent(canvas.transform, false);
            var rectTransform = _debugMenuObject.AddComponent<RectTransform>();
            // The anchors stretch the panel over the left 40% of the canvas width and its full
            // height, and the offsets inset it 10 units on every side. For example, on a 1920-wide
            // canvas it spans x from 10 to 758.
            rectTransform.anchorMin = new Vector2(0, 0);
            rectTransform.anchorMax = new Vector2(0.4f, 1);
            rectTransform.pivot = new Vector2(0, 0.5f);
            rectTransform.offsetMin = new Vector2(10, 10);
            rectTransform.offsetMax = new Vector2(-10, -10);

            var background = _debugMenuObject.AddComponent<Image>();
            // Near-opaque dark backdrop (alpha 0.95) so the labels stay readable over the game.
            background.color = new Color(0.1f, 0.1f, 0.15f, 0.95f);

            // Title
            CreateLabel(_debugMenuObject.transform, "=== 디버그 메뉴 (F9) ===",
                new Vector2(0.5f, 1), new Vector2(0, -20), 24, Color.yellow);

            // Info labels
            float y = -60;
            // Labels stack downward from the top-left corner, with y as a running offset. The info
            // lines sit at -60, -85 and -110, and a 40-unit gap puts the first command line at
            // -150.
            CreateLabel(_debugMenuObject.transform, $"Steam ID: {GlobalSavePlugin.CachedSteamId}",
                new Vector2(0, 1), new Vector2(20, y), 16, Color.white); 
            y -= 25;

            CreateLabel(_debugMenuObject.transform, $"Initialized: {GlobalSavePlugin.IsInitialized}",
                new Vector2(0, 1), new Vector2(20, y), 16, Color.white);
            y -= 25;

            // The badge count is read only when the panel is built, so it stays stale until the
            // menu is reopened.
            CreateLabel(_debugMenuObject.transform, $"Badge Count: {MenuPatches.GetBadgeCount()}",
                new Vector2(0, 1), new Vector2(20, y), 16, Color.white);
            y -= 40;

            // Buttons
            string[] buttons = new[] {
                "[1] 팝업 테스트 (첫번째 도전과제)",
                "[2] 팝업 테스트 (랜덤 도전과제)",
                "[3] 연속 팝업 테스트 (3개)",
                "[4] 뱃지 로드 상태 확인",
                "[5] 도전과제 목록 출력",
                "[6] 모든 도전과제 완료 처리",
                "[7] 모든 도전과제 초기화",
                "[8] 도전과제 메뉴 열기"
            };

            // These are plain text lines, not clickable buttons. Their numbers match the keys
            // polled in DebugMenuUpdater and the cases in ExecuteCommand. Eight rows at 30 units
            // each run from -150 to -360, leaving y at -390 before the log header gap.
            for (int i = 0; i < buttons.Length; i++)
            {
                CreateLabel(_debugMenuObject.transform, buttons[i],
                    new Vector2(0, 1), new Vector2(20, y), 18, Color.cyan);
                y -= 30;
            }

            // Logs
            y -= 20;
            // This label is only a header. The log lines themselves are drawn by the updater's
            // text area in the bottom 40% of the panel.
            CreateLabel(_debugMenuObject.transform, "--- 로그 ---",
                new Vector2(0, 1), new Vector2(20, y), 16, Color.gray);

            // Updater
            var updater = _debugMenuObject.AddComponent<DebugMenuUpdater>();
            // Initialize creates the log text right after the component is added. Update also
            // checks for null, so a frame before this runs does not fail.
            updater.Initialize();

            GlobalSavePlugin.Logger.LogInfo("Debug menu opened.");
        }

        public static void CloseDebugMenu()
        {
            // Unity's Destroy takes effect at the end of the frame, and destroying the root also
            // removes its labels and updater. Clearing the field at once lets a following open
            // build a fresh panel.
            if (_debugMenuObject != null)
            {
                UnityEngine.Object.Destroy(_debugMenuObject);
                _debugMenuObject = null;
            }
            _isVisible = false;
            GlobalSavePlugin.Logger.LogInfo("Debug menu closed.");
        }

        /// <summary>
        /// Anchor, anchorMax and pivot are set to the same point, so position is an offset from
        /// that point of the parent. Every label gets a fixed 500 by 30 box.
        /// </summary>
        private static void CreateLabel(Transform parent, string text, Vector2 anchor, Vector2 position, int fontSize, Color color)
        {
            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(parent, false);
            var rect = labelGo.AddComponent<RectTransform>();
            rect.anchorMin = anchor; rect.anchorMax = anchor; rect.pivot = anchor;
            rect.anchoredPosition = position; rect.sizeDelta = new Vector2(500, 30);
            var tmp = labelGo.AddComponent<TextMeshProUGUI>();
            tmp.text = text; tmp.fontSize = fontSize; tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Left;
        }

        public static void AddLog(string message)
        {
            // Each entry gets a 24-hour HH:mm:ss prefix and is also sent to the plugin logger, so
            // messages appear there even when the panel is closed.
            _logMessages.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
            // One add followed by at most one removal keeps the count at or below the cap. For
            // example, the eleventh entry pushes out the first.
            if (_logMessages.Count > MAX_LOG_LINES)
                _logMessages.RemoveAt(0);
            GlobalSavePlugin.Logger.LogInfo($"[DebugMenu] {message}");
        }

        public static string GetLogText()
        {
            // Joined with newlines for the text component; an empty buffer gives an empty string.
            return string.Join("\n", _logMessages);
        }

        /// <summary>
        /// Numbers outside 1 to 8 match no case and do nothing.
        /// </summary>
        public static void ExecuteCommand(int command)
        {
            switch (command)
            {
                case 1: TestPopupFirst(); break;
                case 2: TestPopupRandom(); break;
                case 3: TestMultiplePopups(); break;
                case 4: CheckBadgeStatus(); break;
                case 5: ListAchievements(); break;
                case 6: CompleteAllAchievements(); break;
                case 7: ResetAllAchievements(); break;
                case 8: OpenAchievementMenu(); break;
            }
        }

        private static void TestPopupFirst()
        {
            try
            {
                // The `as` cast gives null when the field is missing or holds another type, which
                // falls into the "no achievements" branch instead of throwing.
                var achievements = GlobalSavePlugin.AchievementsField?.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                if (achievements != null && achievements.Count > 0)
                {
                    // Takes the dictionary's first key in enumeration order, not a sorted order.
                    string key = achievements.Keys.First();
                    AddLog($"팝업 테스트: {key}");
                    AchievementPopupPatches.CreateEnhancedAchievementPopup(key);
                }
                else
                    AddLog("도전과제 없음!");
            }
            catch (Exception ex)
            {
                AddLog($"에러: {ex.Message}");
            }
        }

        private static void TestPopupRandom()
        {
            try
            {
                var achievements = GlobalSavePlugin.AchievementsField?.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                if (achievements != null && achievements.Count > 0)
                {
                    var keys = achievements.Keys.ToList();
                    // The integer overload of Random.Range excludes its upper bound, so the index
                    // always falls within 0 to Count-1.
                    string randomKey = keys[UnityEngine.Random.Range(0, keys.Count)];
                    AddLog($"팝업 테스트: {randomKey}");
                    AchievementPopupPatches.CreateEnhancedAchievementPopup(randomKey);
                }
                else
                    AddLog("도전과제 없음!");
            }
            catch (Exception ex)
            {
                AddLog($"에러: {ex.Message}");
            }
        }

        private static void TestMultiplePopups()
        {
            try
            {
                var achievements = GlobalSavePlugin.AchievementsField?.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                // Needs at least three achievements. The three popups are created back to back
                // within the same call.
                if (achievements != null && achievements.Count >= 3)
                {
                    var keys = achievements.Keys.ToList();
                    AddLog("연속 팝업 테스트 (3개):");
                    for (int i = 0; i < 3 && i < keys.Count; i++)
                    {
                        AddLog($"  → {keys[i]}");
                        AchievementPopupPatches.CreateEnhancedAchievementPopup(keys[i]);
                    }
                }
                else
                    AddLog("도전과제가 3개 미만!");
            }
            catch (Exception ex)
            {
                AddLog($"에러: {ex.Message}");
            }
        }

        private static void CheckBadgeStatus()
        {
            try
            {
                int count = MenuPatches.GetBadgeCount();
                AddLog($"로드된 뱃지: {count}개");
                // Checks badge indices starting at 1, up to the smaller of 5 and the count. For
                // example, a count of 3 checks 1 to 3, and a count of 0 checks none.
                for (int i = 1; i <= Math.Min(5, count); i++)
                    AddLog($"  뱃지 {i}: {(MenuPatches.HasBadgeSprite(i) ? "OK" : "없음")}");
            }
            catch (Exception ex)
            {
                AddLog($"에러: {ex.Message}");
            }
        }

        private static void ListAchievements()
        {
            try
            {
                var achievements = GlobalSavePlugin.AchievementsField?.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                if (achievements != null)
                {
                    AddLog($"총 {achievements.Count}개 도전과제:");
                    int showCount = 0;
                    foreach (var kvp in achievements)
                    {
                        // After five entries it prints how many remain and stops. For example, 12
                        // achievements give five lines and then a remainder of 7.
                        if (showCount >= 5)
                        {
                            AddLog($"  ... 외 {achievements.Count - 5}개");
                            break;
                        }
                        // Falls back to the dictionary key when there is no "name" entry, and
                        // shows "?" when there is no "completed" entry.
                        string name = kvp.Value.ContainsKey("name") ? kvp.Value["name"] : kvp.Key;
                        string completed = kvp.Value.ContainsKey("completed") ? kvp.Value["completed"] : "?";
                        AddLog($"  {showCount + 1}. {name} [{completed}]");
                        showCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog($"에러: {ex.Message}");
            }
        }

        private static void CompleteAllAchievements()
        {
            try
            {
                var achievements = GlobalSavePlugin.AchievementsField?.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                if (achievements != null)
                {
                    int count = 0;
                    foreach (var kvp in achievements)
                    {
                        // Only entries that have a "completed" key are counted. Values are stored
                        // as strings, so completion is written as "True".
                        if (kvp.Value.ContainsKey("completed"))
                        {
                            // Only the inner dictionaries are changed, so enumerating the outer
                            // dictionary is not disturbed.
                            kvp.Value["completed"] = "True";
                            count++;
                        }
                        if (kvp.Value.ContainsKey("progress") && kvp.Value.ContainsKey("count"))
                        {
                            // Progress is set to the target count only when both keys exist;
                            // entries without them keep their values.
                            kvp.Value["progress"] = kvp.Value["count"];
                        }
                    }
                    AddLog($"{count}개 도전과제 완료 처리!");

                    // The save routine is looked up by name at run time. The null-conditional call
                    // skips writing if no method is found.
                    var nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");
                    var writeMethod = AccessTools.Method(nachoType, "WriteAchievements");
                    writeMethod?.Invoke(null, null);
                }
            }
            catch (Exception ex)
            {
                AddLog($"에러: {ex.Message}");
            }
        }

        private static void ResetAllAchievements()
        {
            try
            {
                // Resetting is delegated to GlobalSavePlugin; this command only reports the
                // result.
                GlobalSavePlugin.ResetAchievementsInMemory();
                AddLog("모든 도전과제 초기화됨!");
            }
            catch (Exception ex)
            {
                AddLog($"에러: {ex.Message}");
            }
        }

        private static void OpenAchievementMenu()
        {
            try
            {
                // The panel is closed before the achievement cards are built. AddLog still records
                // the attempt because the buffer is static.
                CloseDebugMenu();
                var nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");
                var createMethod = AccessTools.Method(nachoType, "CreateAchievementCards");
                createMethod?.Invoke(null, null);
                AddLog("도전과제 메뉴 열기 시도");
            }
            catch (Exception ex)
            {
                AddLog($"에러: {ex.Message}");
            }
        }
    }

    public class DebugMenuUpdater : MonoBehaviour
    {
        private TextMeshProUGUI _logText;
        /// <summary>
        /// Cooldown in seconds. After a command, 0.3 seconds must pass before another key press is
        /// accepted.
        /// </summary>
        private float _keyDelay = 0f;

        public void Initialize()
        {
            var logTextGo = new GameObject("LogText");
            logTextGo.transform.SetParent(transform, false);
            var rect = logTextGo.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(1, 0.4f);
            rect.pivot = new Vector2(0.5f, 0);
            rect.offsetMin = new Vector2(20, 20);
            rect.offsetMax = new Vector2(-20, -10);

            _logText = logTextGo.AddComponent<TextMeshProUGUI>();
            _logText.fontSize = 14;
            _logText.color = Color.green;
            _logText.alignment = TextAlignmentOptions.TopLeft;
        }

        private void Update()
        {
            // The text is refreshed every frame, so AddLog calls from anywhere appear on the next
            // frame.
            if (_logText != null)
                _logText.text = DebugMenu.GetLogText();

            // The delay keeps counting below zero while idle. Only a positive remainder blocks
            // input.
            _keyDelay -= Time.deltaTime;
            if (_keyDelay > 0) return;

            // Keyboard.current is null when no keyboard device is present, and then no command
            // runs.
            if (Keyboard.current != null)
            {
                for (int i = 1; i <= 8; i++)
                {
                    // Maps each index to its top-row digit key or numpad key; either one triggers
                    // the command.
                    bool pressed = i == 1 ? Keyboard.current.digit1Key.wasPressedThisFrame || Keyboard.current.numpad1Key.wasPressedThisFrame :
                                  i == 2 ? Keyboard.current.digit2Key.wasPressedThisFrame || Keyboard.current.numpad2Key.wasPressedThisFrame :
                                  i == 3 ? Keyboard.current.digit3Key.wasPressedThisFrame || Keyboard.current.numpad3Key.wasPressedThisFrame :
                                  i == 4 ? Keyboard.current.digit4Key.wasPressedThisFrame || Keyboard.current.numpad4Key.wasPressedThisFrame :
                                  i == 5 ? Keyboard.current.digit5Key.wasPressedThisFrame || Keyboard.current.numpad5Key.wasPressedThisFrame :
                                  i == 6 ? Keyboard.current.digit6Key.wasPressedThisFrame || Keyboard.current.numpad6Key.wasPressedThisFrame :
                                  i == 7 ? Keyboard.current.digit7Key.wasPressedThisFrame || Keyboard.current.numpad7Key.wasPressedThisFrame :
                                  i == 8 ? Keyboard.current.digit8Key.wasPressedThisFrame || Keyboard.current.numpad8Key.wasPressedThisFrame : false;

                    if (pressed)
                    {
                        DebugMenu.ExecuteCommand(i);
                        _keyDelay = 0.3f;
                        // Stopping after the first match means that when several keys are pressed
                        // in one frame, only the lowest-numbered command runs.
                        break;
                    }
                }
            }
        }
    }
}
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Assembly-level attribute; AllowMultiple lets several assemblies be named, one per attribute.
    /// The constructor stores nothing, so the argument lives only in the attribute's metadata.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
