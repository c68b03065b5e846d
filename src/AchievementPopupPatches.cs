/*
 * Replaces a reflected achievement popup with a custom animated banner, and supplies small
 * MonoBehaviour animators for UI elements. CreateEnhancedAchievementPopup is the entry point: it
 * either queues the incoming key or calls ShowPopup, which reads the badge index and display name
 * from the static Achievements dictionary, gets or creates the canvas, builds the banner, plays a
 * sound and attaches a PopupAnimator. That animator slides the banner in, holds it, slides it out,
 * then calls OnPopupComplete, which clears the shared state and shows the next queued key. The
 * static fields _popupContainer, _isShowingPopup, _currentBadgeIndex and _popupQueue are shared
 * across these steps, so the order of writes inside ShowPopup matters.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;

namespace NachoAchievementsGlobalSave
{
    public static class AchievementPopupPatches
    {
        /// <summary>
        /// Root of the banner currently on screen, or null when none exists; CreatePopupUI sets it,
        /// and CleanupPopup and OnPopupComplete clear it.
        /// </summary>
        private static GameObject _popupContainer = null;
        private static readonly Color POPUP_BG_COLOR = new Color(0.05f, 0.05f, 0.08f, 0.95f);
        private static readonly Color GOLD_COLOR = new Color(1f, 0.85f, 0.2f, 1f);
        /// <summary>
        /// Used both as the progress bar's drain time and as the PopupAnimator hold time. The bar
        /// starts draining when the UI is built, so with a 0.4 s slide-in it empties 0.4 s before
        /// the slide-out begins.
        /// </summary>
        private const float POPUP_DURATION = 4f;
        private const float SLIDE_DURATION = 0.4f;

        /// <summary>
        /// One-based position of the current key in the Achievements dictionary, or -1 when not
        /// found. ShowPopup must set it before CreatePopupUI reads it.
        /// </summary>
        private static int _currentBadgeIndex = -1;

        /// <summary>
        /// Returns the key's position in the dictionary's enumeration order, counting from 1, so
        /// the third key gives 3. Returns -1 when the dictionary is missing, the key is absent, or
        /// reflection throws. The result is a badge number only as long as that order matches the
        /// badge numbering.
        /// </summary>
        private static int FindBadgeIndex(string achievementKey)
        {
            try
            {
                var nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");
                var achievementsField = AccessTools.Field(nachoType, "Achievements");
                var achievements = achievementsField?.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                
                if (achievements != null)
                {
                    // Counting starts at 1 so that 0 never appears as a valid index; CreatePopupUI
                    // treats only values above 0 as a badge.
                    int index = 1;
                    foreach (var key in achievements.Keys)
                    {
                        if (key == achievementKey)
                        {
                            GlobalSavePlugin.Logger.LogInfo($"Found badge index {index} for achievement key: {achievementKey}");
                            return index;
                        }
                        index++;
                    }
                }
                
                GlobalSavePlugin.Logger.LogWarning($"Badge not found for achievement key: {achievementKey}");
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"FindBadgeIndex error: {ex.Message}");
            }
            
            return -1;
        }

        /// <summary>
        /// Falls back to the raw key when the dictionary, the entry or its "name" value is missing,
        /// or when anything throws, so the banner always gets a label.
        /// </summary>
        private static string GetAchievementName(string achievementKey)
        {
            try
            {
                var nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");
                var achievementsField = AccessTools.Field(nachoType, "Achievements");
                var achievements = achievementsField?.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                
                if (achievements != null && achievements.ContainsKey(achievementKey))
                {
                    var data = achievements[achievementKey];
                    if (data.ContainsKey("name"))
                    {
                        return data["name"];
                    }
                }
            }
            catch { }
            
            return achievementKey;
        }

        // 전역 팝업 큐 (Vanilla Steam 타이밍 대응)
        private static Queue<string> _popupQueue = new Queue<string>();
        /// <summary>
        /// True from the start of ShowPopup until OnPopupComplete runs or ShowPopup bails out; it
        /// gates queuing in CreateEnhancedAchievementPopup.
        /// </summary>
        private static bool _isShowingPopup = false;
        private static float _nextPopupDelay = 0f;

        /// <summary>
        /// Treats the incoming text as an achievement key. A popup is queued only when the flag is
        /// set and a container still exists, so a stale flag with no container shows the popup at
        /// once. Returns false when handled, and true only when an exception escaped.
        /// </summary>
        public static bool CreateEnhancedAchievementPopup(string text)
        {
            try
            {
                // 이미 팝업이 떠있으면 큐에 쌓기
                if (_isShowingPopup && _popupContainer != null)
                {
                    _popupQueue.Enqueue(text);
                    GlobalSavePlugin.Logger.LogInfo($"Achievement queued: {text} (Queue size: {_popupQueue.Count})");
                    // Re-points the original type's text fields at the banner already on screen
                    // while the new key waits in the queue.
                    SetOriginalFields();
                    return false; // Original 실행 안 함
                }
                
                // 즉시 표시
                ShowPopup(text);
                return false;
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"Enhanced popup failed: {ex}");
                // Returning true on failure lets the original popup code run instead.
                return true;
            }
        }

        /// <summary>
        /// Order matters here. The old banner is destroyed first, the flag is raised, the badge
        /// index is stored for CreatePopupUI, and the UI is built before SetOriginalFields and
        /// StartPopupAnimation, because both need a non-null _popupContainer.
        /// </summary>
        private static void ShowPopup(string achievementKey)
        {
            try
            {
                // Without this, a new banner would be built on top of any leftover one.
                CleanupPopup();
                _isShowingPopup = true;

                // 배지 인덱스 및 name 찾기
                _currentBadgeIndex = FindBadgeIndex(achievementKey);
                string achievementName = GetAchievementName(achievementKey);

                var nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");
                var canvasField = AccessTools.Field(nachoType, "AchievementsCanvas");

                Canvas canvas = canvasField?.GetValue(null) as Canvas;
                if (canvas == null)
                {
                    // When no canvas exists yet, the original's own creator is invoked and the
                    // field is read again.
                    var createMethod = AccessTools.Method(nachoType, "CreateAchievementsCanvas");
                    createMethod?.Invoke(null, null);
                    canvas = canvasField?.GetValue(null) as Canvas;
                }

                if (canvas == null) 
                {
                    // The flag is cleared so that later calls are not queued behind a popup that
                    // never appeared.
                    _isShowingPopup = false;
                    return;
                }

                // 새로운 UI 생성
                CreatePopupUI(canvas, achievementName);
                
                // 사운드 재생
                PlayAchievementSound();

                // destroyTimer 리셋
                var timerField = AccessTools.Field(nachoType, "destroyTimer");
                // Sets the original type's destroyTimer to zero for each new banner.
                timerField?.SetValue(null, 0f);

                // 필드 설정
                SetOriginalFields();

                // 애니메이션 시작
                StartPopupAnimation();

                GlobalSavePlugin.Logger.LogInfo($"Showing popup for: {achievementKey} ({achievementName})");
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"ShowPopup failed: {ex}");
                // Only the flag is reset here; a container built before the failure stays in
                // _popupContainer until the next CleanupPopup.
                _isShowingPopup = false;
            }
        }

        /// <summary>
        /// Writes the banner GameObject into the original type's achievementGetText and
        /// achievementGetTextSubtitle static fields. It does nothing when no banner exists and
        /// ignores any reflection error.
        /// </summary>
        private static void SetOriginalFields()
        {
            try
            {
                var nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");
                var textField = AccessTools.Field(nachoType, "achievementGetText");
                var subtitleField = AccessTools.Field(nachoType, "achievementGetTextSubtitle");

                if (_popupContainer != null)
                {
                    textField?.SetValue(null, _popupContainer);
                    subtitleField?.SetValue(null, _popupContainer);
                }
            }
            catch { }
        }

        /// <summary>
        /// Called by PopupAnimator after the slide-out. The flag and container are cleared before
        /// ShowPopup so the next key is shown rather than queued again, and each completion pulls
        /// one more key until the queue is empty.
        /// </summary>
        public static void OnPopupComplete()
        {
            _isShowingPopup = false;
            // Only the reference is dropped here; the calling PopupAnimator destroys the
            // GameObject itself right after this returns.
            _popupContainer = null;
            
            // 큐에 다음 팝업 있으면 표시
            if (_popupQueue.Count > 0)
            {
                string next = _popupQueue.Dequeue();
                GlobalSavePlugin.Logger.LogInfo($"Showing next queued popup: {next} (Remaining: {_popupQueue.Count})");
                ShowPopup(next);
            }
        }

        /// <summary>
        /// Builds the banner hierarchy under the canvas: a background with a gold outline, top and
        /// bottom gold strips, an icon, a title, the name and a draining progress bar. Every child
        /// is parented with worldPositionStays false, so its layout is relative to the container.
        /// </summary>
        private static void CreatePopupUI(Canvas canvas, string achievementName)
        {
            // 메인 컨테이너
            _popupContainer = new GameObject("EnhancedAchievementPopup");
            _popupContainer.transform.SetParent(canvas.transform, false);
            var containerRect = _popupContainer.AddComponent<RectTransform>();
            containerRect.anchorMin = new Vector2(0.5f, 1f);
            containerRect.anchorMax = new Vector2(0.5f, 1f);
            containerRect.pivot = new Vector2(0.5f, 1f);
            // Anchored and pivoted at the top centre, starting 200 units above the canvas top
            // edge. This matches startY in StartPopupAnimation, so the first animated frame does
            // not jump.
            containerRect.anchoredPosition = new Vector2(0f, 200f);
            containerRect.sizeDelta = new Vector2(700f, 140f);

            // 배경
            var bg = new GameObject("Background");
            bg.transform.SetParent(_popupContainer.transform, false);
            var bgImage = bg.AddComponent<Image>();
            bgImage.color = POPUP_BG_COLOR;
            // Adding an Image also adds a RectTransform, so this lookup finds one.
            var bgRect = bg.GetComponent<RectTransform>();
            // Min 0 and max 1 anchors with zero size stretch the background over the whole 700 by
            // 140 container.
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.sizeDelta = Vector2.zero;
            bgRect.anchoredPosition = Vector2.zero;
            
            // 테두리
            var outline = bg.AddComponent<Outline>();
            outline.effectColor = GOLD_COLOR;
            outline.effectDistance = new Vector2(3f, 3f);

            // 상단 라인
            var topLine = new GameObject("TopLine");
            topLine.transform.SetParent(_popupContainer.transform, false);
            var topImage = topLine.AddComponent<Image>();
            topImage.color = GOLD_COLOR;
            var topRect = topLine.GetComponent<RectTransform>();
            topRect.anchorMin = new Vector2(0f, 1f);
            topRect.anchorMax = new Vector2(1f, 1f);
            topRect.pivot = new Vector2(0.5f, 1f);
            // A 4-unit-high strip stretched across the full width, flush with the top edge; the
            // bottom strip mirrors it.
            topRect.sizeDelta = new Vector2(0f, 4f);
            topRect.anchoredPosition = Vector2.zero;

            // 하단 라인
            var bottomLine = new GameObject("BottomLine");
            bottomLine.transform.SetParent(_popupContainer.transform, false);
            var bottomImage = bottomLine.AddComponent<Image>();
            bottomImage.color = GOLD_COLOR;
            var bottomRect = bottomLine.GetComponent<RectTransform>();
            bottomRect.anchorMin = new Vector2(0f, 0f);
            bottomRect.anchorMax = new Vector2(1f, 0f);
            bottomRect.pivot = new Vector2(0.5f, 0f);
            bottomRect.sizeDelta = new Vector2(0f, 4f);
            bottomRect.anchoredPosition = Vector2.zero;

            // 아이콘 (배지 이미지 또는 트로피)
            var icon = new GameObject("TrophyIcon");
            icon.transform.SetParent(_popupContainer.transform, false);
            var iconImage = icon.AddComponent<Image>();

            // 배지 이미지가 있으면 사용, 없으면 트로피 색상
            if (_currentBadgeIndex > 0 && MenuPatches.HasBadgeSprite(_currentBadgeIndex))
            {
                iconImage.sprite = MenuPatches.GetBadgeSprite(_currentBadgeIndex);
                iconImage.preserveAspect = true;
                iconImage.color = Color.white;
            }
            else
            {
                iconImage.color = GOLD_COLOR;
            }

            var iconRect = icon.GetComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0f, 0.5f);
            iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            // Vertically centred, with its left edge 25 units in, so the 90-unit icon spans x 25
            // to 115.
            iconRect.anchoredPosition = new Vector2(25f, 0f);
            iconRect.sizeDelta = new Vector2(90f, 90f);

            // 회전/바운스 애니메이션
            icon.AddComponent<BadgeBounceAnimator>();

            // 타이틀
            var title = new GameObject("Title");
            title.transform.SetParent(_popupContainer.transform, false);
            var titleText = title.AddComponent<TextMeshProUGUI>();
            titleText.text = "★ 도전과제 달성! ★";
            titleText.fontSize = 28;
            titleText.fontStyle = FontStyles.Bold;
            titleText.alignment = TextAlignmentOptions.Left;
            titleText.color = GOLD_COLOR;
            var titleRect = title.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 0.5f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0f, 0.5f);
            // The anchors span the full width, so a width delta of -140 gives 560 units; the left
            // pivot at +120 places the text from x 120 to 680, clear of the icon. Vertically the
            // box centres at 105 - 15 = 90 units above the bottom.
            titleRect.anchoredPosition = new Vector2(120f, -15f);
            titleRect.sizeDelta = new Vector2(-140f, 50f);

            // 도전과제 이름
            var name = new GameObject("AchievementName");
            name.transform.SetParent(_popupContainer.transform, false);
            var nameText = name.AddComponent<TextMeshProUGUI>();
            nameText.text = achievementName;
            nameText.fontSize = 24;
            nameText.fontStyle = FontStyles.Normal;
            nameText.alignment = TextAlignmentOptions.Left;
            nameText.color = Color.white;
            var nameRect = name.GetComponent<RectTransform>();
            nameRect.anchorMin = new Vector2(0f, 0f);
            nameRect.anchorMax = new Vector2(1f, 0.5f);
            nameRect.pivot = new Vector2(0f, 0.5f);
            // Same horizontal span as the title; the lower-half anchors centre it at 35 + 15 = 50
            // units above the bottom, below the title line.
            nameRect.anchoredPosition = new Vector2(120f, 15f);
            nameRect.sizeDelta = new Vector2(-140f, 50f);
            
            // 프로그레스 바
            var progressBg = new GameObject("ProgressBg");
            progressBg.transform.SetParent(_popupContainer.transform, false);
            var progressBgImage = progressBg.AddComponent<Image>();
            progressBgImage.color = new Color(0.2f, 0.2f, 0.2f, 1f);
            var progressBgRect = progressBg.GetComponent<RectTransform>();
            progressBgRect.anchorMin = new Vector2(0f, 0f);
            progressBgRect.anchorMax = new Vector2(1f, 0f);
            progressBgRect.pivot = new Vector2(0f, 0f);
            // A 3-unit-high strip raised 4 units, so it sits just above the 4-unit bottom line.
            progressBgRect.anchoredPosition = new Vector2(0f, 4f);
            progressBgRect.sizeDelta = new Vector2(0f, 3f);
            
            var progressFill = new GameObject("ProgressFill");
            progressFill.transform.SetParent(progressBg.transform, false);
            var progressFillImage = progressFill.AddComponent<Image>();
            progressFillImage.color = GOLD_COLOR;
            var progressFillRect = progressFill.GetComponent<RectTransform>();
            progressFillRect.anchorMin = new Vector2(0f, 0f);
            // The fill initially covers its whole parent; PopupProgressAnimator then pulls its
            // right anchor leftward.
            progressFillRect.anchorMax = new Vector2(1f, 1f);
            progressFillRect.pivot = new Vector2(0f, 0.5f);
            progressFillRect.anchoredPosition = Vector2.zero;
            progressFillRect.sizeDelta = Vector2.zero;
            
            // 진행 애니메이터
            var progressAnimator = progressFill.AddComponent<PopupProgressAnimator>();
            progressAnimator.duration = POPUP_DURATION;
        }

        /// <summary>
        /// Looks up the HUDManager singleton by reflection and plays its levelIncreaseSFX through
        /// its UIAudio source. It stays silent when the instance is missing or reflection throws.
        /// </summary>
        private static void PlayAchievementSound()
        {
            try
            {
                var hudType = AccessTools.TypeByName("HUDManager");
                var instanceProp = AccessTools.Property(hudType, "Instance");
                var instance = instanceProp?.GetValue(null);
                
                if (instance != null)
                {
                    var uiAudioField = AccessTools.Field(hudType, "UIAudio");
                    var sfxField = AccessTools.Field(hudType, "levelIncreaseSFX");
                    
                    var uiAudio = uiAudioField?.GetValue(instance) as AudioSource;
                    var sfx = sfxField?.GetValue(instance) as AudioClip;
                    
                    uiAudio?.PlayOneShot(sfx);
                }
            }
            catch { }
        }

        private static void StartPopupAnimation()
        {
            if (_popupContainer == null) return;
            
            // The banner's whole lifetime is driven from here: the animator's final frame calls
            // OnPopupComplete and destroys the banner. A targetY of -20 leaves the banner's top
            // edge 20 units below the canvas top.
            var animator = _popupContainer.AddComponent<PopupAnimator>();
            animator.slideInDuration = SLIDE_DURATION;
            animator.displayDuration = POPUP_DURATION;
            animator.slideOutDuration = SLIDE_DURATION;
            animator.targetY = -20f;
            animator.startY = 200f;
        }

        /// <summary>
        /// Destroys the current banner, if any, so a new one can replace it.
        /// </summary>
        private static void CleanupPopup()
        {
            if (_popupContainer != null)
            {
                UnityEngine.Object.Destroy(_popupContainer);
                _popupContainer = null;
            }
        }
    }

    // 팝업 애니메이션
    public class PopupAnimator : MonoBehaviour
    {
        public float slideInDuration = 0.5f;
        public float displayDuration = 5f;
        public float slideOutDuration = 0.5f;
        public float targetY = -20f;
        public float startY = 200f;
        
        /// <summary>
        /// Reset to zero on every state change, so each phase measures only its own elapsed time;
        /// the full run lasts slideIn + display + slideOut, 0.4 + 4 + 0.4 s as configured.
        /// </summary>
        private float _timer = 0f;
        private RectTransform _rect;
        private AnimState _state = AnimState.SlideIn;
        
        private enum AnimState { SlideIn, Display, SlideOut, Done }
        
        void Start()
        {
            // Cached once here because Update writes the position every frame.
            _rect = GetComponent<RectTransform>();
        }
        
        void Update()
        {
            _timer += Time.deltaTime;
            
            switch (_state)
            {
                case AnimState.SlideIn:
                    float slideInProgress = Mathf.Clamp01(_timer / slideInDuration);
                    float easeOut = EaseOutBack(slideInProgress);
                    // LerpUnclamped keeps the overshoot from EaseOutBack. At half progress the
                    // ease is about 1.088, so y = 200 - 220 * 1.088 ≈ -39, past the -20 target,
                    // before the banner settles back.
                    float y = Mathf.LerpUnclamped(startY, targetY, easeOut);
                    _rect.anchoredPosition = new Vector2(0f, y);
                    
                    if (slideInProgress >= 1f)
                    {
                        _state = AnimState.Display;
                        _timer = 0f;
                    }
                    break;
                    
                case AnimState.Display:
                    // A ±2 unit bob around targetY with a period of π seconds.
                    float bounce = Mathf.Sin(_timer * 2f) * 2f;
                    _rect.anchoredPosition = new Vector2(0f, targetY + bounce);
                    
                    if (_timer >= displayDuration)
                    {
                        _state = AnimState.SlideOut;
                        _timer = 0f;
                    }
                    break;
                    
                case AnimState.SlideOut:
                    float slideOutProgress = Mathf.Clamp01(_timer / slideOutDuration);
                    // EaseInBack first goes negative: at 0.3 it is about -0.08, so y ≈ -20 - 17.6
                    // = -37.6. The banner dips before rising back up to startY.
                    float easeIn = EaseInBack(slideOutProgress);
                    float outY = Mathf.LerpUnclamped(targetY, startY, easeIn);
                    _rect.anchoredPosition = new Vector2(0f, outY);
                    
                    // The CanvasGroup is added on the first slide-out frame and fades the whole
                    // banner linearly while its position eases.
                    var cg = GetComponent<CanvasGroup>();
                    if (cg == null) cg = gameObject.AddComponent<CanvasGroup>();
                    cg.alpha = 1f - slideOutProgress;
                    
                    if (slideOutProgress >= 1f)
                    {
                        // Done matches no case, so later Update calls do nothing until the
                        // deferred Destroy takes effect.
                        _state = AnimState.Done;
                        AchievementPopupPatches.OnPopupComplete();
                        Destroy(gameObject);
                    }
                    break;
            }
        }
        
        float EaseOutBack(float t)
        {
            // Back-out easing with constant 1.70158: 0 at t=0, 1 at t=1, and above 1 in between.
            return 1f + 2.70158f * Mathf.Pow(t - 1f, 3f) + 1.70158f * Mathf.Pow(t - 1f, 2f);
        }
        
        float EaseInBack(float t)
        {
            // Back-in easing: 0 at t=0, 1 at t=1, and negative for early t.
            return 2.70158f * t * t * t - 1.70158f * t * t;
        }
    }

    // 프로그레스 바 애니메이션
    public class PopupProgressAnimator : MonoBehaviour
    {
        public float duration = 5f;
        private float _timer = 0f;
        private RectTransform _rect;
        
        void Start()
        {
            _rect = GetComponent<RectTransform>();
        }
        
        /// <summary>
        /// Moves the right anchor from 1 to 0 over duration. At 1 s of 4 the anchor is 0.75, so
        /// three quarters of the bar remains; it stays at 0 afterwards.
        /// </summary>
        void Update()
        {
            _timer += Time.deltaTime;
            float progress = Mathf.Clamp01(_timer / duration);
            _rect.anchorMax = new Vector2(1f - progress, 1f);
        }
    }

    public class BadgeBounceAnimator : MonoBehaviour
    {
        public float bounceDuration = 0.6f;
        public float bounceScale = 1.3f;
        public float rotationAmount = 15f;
        
        private float _timer = 0f;
        private RectTransform _rect;
        private Vector3 _originalScale;
        private bool _animationComplete = false;
        
        /// <summary>
        /// The original scale is stored before shrinking to zero, so the final frame can restore it
        /// exactly.
        /// </summary>
        void Start()
        {
            _rect = GetComponent<RectTransform>();
            _originalScale = _rect.localScale;
            _rect.localScale = Vector3.zero;
        }
        
        /// <summary>
        /// The first half of bounceDuration grows the icon to 1.3 times with EaseOutBack while
        /// tilting it up to 15° and back to 0. The second half settles the scale from 1.3 to 1 with
        /// a bounce, while the tilt decays from 4.5° to 0.
        /// </summary>
        void Update()
        {
            if (_animationComplete) return;
            
            _timer += Time.deltaTime;
            float progress = Mathf.Clamp01(_timer / bounceDuration);
            
            float scale, rotation;
            
            if (progress < 0.5f)
            {
                // 팝업 + 회전
                float t = progress * 2f; // 0 ~ 1
                scale = EaseOutBack(t) * bounceScale;
                rotation = Mathf.Sin(t * Mathf.PI) * rotationAmount;
            }
            else
            {
                // 바운스 감소
                float t = (progress - 0.5f) * 2f; // 0 ~ 1
                // At t=0.5, EaseOutBounce gives 0.765625, so the scale is 1.3 - 0.3 * 0.766 ≈
                // 1.07.
                scale = Mathf.Lerp(bounceScale, 1f, EaseOutBounce(t));
                rotation = Mathf.Sin((1f - t) * Mathf.PI * 0.5f) * rotationAmount * 0.3f;
            }
            
            _rect.localScale = _originalScale * scale;
            _rect.localRotation = Quaternion.Euler(0, 0, rotation);
            
            // Snaps to the exact original scale and no rotation, then Update returns early from
            // then on.
            if (progress >= 1f)
            {
                _animationComplete = true;
                _rect.localScale = _originalScale;
                _rect.localRotation = Quaternion.identity;
            }
        }
        
        float EaseOutBack(float t)
        {
            return 1f + 2.70158f * Mathf.Pow(t - 1f, 3f) + 1.70158f * Mathf.Pow(t - 1f, 2f);
        }
        
        /// <summary>
        /// Four parabolic pieces with breakpoints at 1/2.75, 2/2.75 and 2.5/2.75, each peaking at
        /// 1. For example, t=0.5 falls in the second piece: (0.5 - 0.545)² * 7.5625 + 0.75 ≈ 0.766.
        /// </summary>
        float EaseOutBounce(float t)
        {
            if (t < 1f / 2.75f)
            {
                return 7.5625f * t * t;
            }
            else if (t < 2f / 2.75f)
            {
                t -= 1.5f / 2.75f;
                return 7.5625f * t * t + 0.75f;
            }
            else if (t < 2.5f / 2.75f)
            {
                t -= 2.25f / 2.75f;
                return 7.5625f * t * t + 0.9375f;
            }
            else
            {
                t -= 2.625f / 2.75f;
                return 7.5625f * t * t + 0.984375f;
            }
        }
    }

    /// <summary>
    /// Makes its host Image transparent and covers it with 128 child slices, recoloured from a
    /// shared hue table every third frame so a rainbow scrolls across the width.
    /// </summary>
    public class RainbowGradientAnimator : MonoBehaviour
    {
        public float speed = 0.15f;         // 스펙트럼 이동 속도
        public float waveLength = 1.5f;     // 무지개 길이 (1.0=1주기, 1.5=1.5주기)
        public float saturation = 0.55f;    // 중간 채도
        public float brightness = 0.92f;    // 중간 밝기

        private Image _image;
        private float _timeOffset = 0f;
        private List<Image> _segments = new List<Image>();
        private bool _initialized = false;

        // 성능: 매 프레임이 아닌 3프레임에 1번 업데이트
        private int _frameCounter = 0;
        private const int SEGMENT_COUNT = 128;
        private const int UPDATE_INTERVAL = 3;

        // 사전 계산된 색상 LUT (256개 샘플)
        private static Color[] _colorLUT = null;
        private const int LUT_SIZE = 256;

        /// <summary>
        /// The hue table is built once per type and shared by every instance, with saturation 0.55
        /// and brightness 0.92.
        /// </summary>
        static RainbowGradientAnimator()
        {
            BuildColorLUT(0.55f, 0.92f);
        }

        private static void BuildColorLUT(float sat, float bright)
        {
            _colorLUT = new Color[LUT_SIZE];
            for (int i = 0; i < LUT_SIZE; i++)
            {
                // Hue steps by 1/256, from 0 up to 255/256.
                float hue = i / (float)LUT_SIZE;
                _colorLUT[i] = Color.HSVToRGB(hue, sat, bright);
            }
        }

        void Start()
        {
            InitializeIfNeeded();
        }

        private void InitializeIfNeeded()
        {
            if (_initialized) return;
            _initialized = true;

            _image = GetComponent<Image>();
            if (_image != null)
            {
                // The host Image becomes fully transparent, so only the slices are visible.
                _image.color = new Color(0, 0, 0, 0);
                CreateSegments();
            }
        }

        private void CreateSegments()
        {
            if (_segments.Count > 0) return;

            for (int i = 0; i < SEGMENT_COUNT; i++)
            {
                var seg = new GameObject($"Seg{i}");
                seg.transform.SetParent(transform, false);

                var img = seg.AddComponent<Image>();
                var rect = seg.GetComponent<RectTransform>();

                float anchorMin = (float)i / SEGMENT_COUNT;
                float anchorMax = (float)(i + 1) / SEGMENT_COUNT;
                float padding = 0.003f;

                // Each slice is 1/128 ≈ 0.0078 of the width, widened by 0.003 on each side and
                // clamped to [0, 1], so neighbours overlap and hide seams. Slice 0, for example,
                // spans 0 to about 0.0108.
                rect.anchorMin = new Vector2(Mathf.Max(0f, anchorMin - padding), 0f);
                rect.anchorMax = new Vector2(Mathf.Min(1f, anchorMax + padding), 1f);
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                _segments.Add(img);
            }

            UpdateColors();
        }

        void Update()
        {
            if (!_initialized || _segments.Count == 0) return;

            _frameCounter++;
            if (_frameCounter < UPDATE_INTERVAL) return;
            _frameCounter = 0;

            // Colours update only every third frame, so the step is tripled to keep the scroll
            // speed near the per-frame rate. At speed 0.15 one full hue cycle takes about 6.7 s,
            // and the offset wraps at 1.
            _timeOffset += Time.deltaTime * speed * UPDATE_INTERVAL;
            if (_timeOffset > 1f) _timeOffset -= 1f;

            UpdateColors();
        }

        private void UpdateColors()
        {
            for (int i = 0; i < _segments.Count; i++)
            {
                // Destroy 체크 - Unity null 체크
                if (_segments[i] == null) continue;

                float normalizedPos = (float)i / SEGMENT_COUNT;
                // With waveLength 1.5 and no offset, slice 64 (position 0.5) gets hue 0.75. The C#
                // % operator keeps the sign of a negative dividend, hence the wrap on the next
                // line.
                float hue = (normalizedPos * waveLength - _timeOffset) % 1f;
                if (hue < 0f) hue += 1f;

                // Hue stays below 1, so the index ranges from 0 to 254 and stays within the table.
                int lutIndex = (int)(hue * (LUT_SIZE - 1));
                _segments[i].color = _colorLUT[lutIndex];
            }
        }

        void OnDestroy()
        {
            // _segments의 Image가 null일 수 있으므로 체크 - GameObject까지
            for (int i = _segments.Count - 1; i >= 0; i--)
            {
                if (_segments[i] != null && _segments[i].gameObject != null)
                {
                    UnityEngine.Object.DestroyImmediate(_segments[i].gameObject);
                }
            }
            _segments.Clear();
            _initialized = false;
        }
    }

    /// <summary>
    /// Adds a 15-unit child strip pinned to its host's right edge and pulses its alpha and warmth
    /// over time.
    /// </summary>
    public class ProgressGlowAnimator : MonoBehaviour
    {
        public float pulseSpeed = 2.5f;
        public float minAlpha = 0.3f;
        public float maxAlpha = 0.8f;
        public float glowWidth = 15f;

        private Image _glowImage;
        private RectTransform _glowRect;
        private float _timer = 0f;
        private bool _initialized = false;

        void Start()
        {
            InitializeIfNeeded();
        }

        private void InitializeIfNeeded()
        {
            if (_initialized) return;
            _initialized = true;
            CreateGlow();
        }

        private void CreateGlow()
        {
            // Destroy 체크
            if (_glowImage != null) return;

            var glow = new GameObject("EndGlow");
            glow.transform.SetParent(transform, false);

            _glowImage = glow.AddComponent<Image>();
            _glowRect = glow.GetComponent<RectTransform>();

            // The anchors stick the glow to the right edge at full height, so it follows that edge
            // as the host resizes.
            _glowRect.anchorMin = new Vector2(1f, 0f);
            _glowRect.anchorMax = new Vector2(1f, 1f);
            _glowRect.pivot = new Vector2(1f, 0.5f);
            _glowRect.sizeDelta = new Vector2(glowWidth, 0f);
            _glowRect.anchoredPosition = Vector2.zero;

            _glowImage.color = new Color(1f, 0.95f, 0.6f, maxAlpha);
        }

        void Update()
        {
            if (!_initialized || _glowImage == null) return;

            _timer += Time.deltaTime * pulseSpeed;
            // Sine mapped to 0..1 with a period of 2π / 2.5 ≈ 2.5 s. Alpha then swings from 0.3 to
            // 0.8, while green rises slightly to 0.91 and blue to 0.52 at the peak.
            float pulse = (Mathf.Sin(_timer) + 1f) / 2f;

            float alpha = Mathf.Lerp(minAlpha, maxAlpha, pulse);
            float heat = pulse * 0.1f;

            _glowImage.color = new Color(1f, 0.9f + heat * 0.1f, 0.5f + heat * 0.2f, alpha);
        }

        void OnDestroy()
        {
            // Unity null 및 GameObject 체크
            if (_glowImage != null && _glowImage.gameObject != null)
                UnityEngine.Object.DestroyImmediate(_glowImage.gameObject);
            _glowImage = null;
            _initialized = false;
        }
    }
}
