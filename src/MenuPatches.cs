/*
 * Replaces the quick-menu achievements list with a custom panel that it builds, keeps up to date
 * and tears down itself, and exposes badge sprites to other code. It reaches the type
 * "NachoAchievements.NachoAchievements" only by reflection. PostQuickMenuUpdate is the per-frame
 * entry point. It fills the reflection cache once, builds the UI on the first frame the static
 * AchievementsText list has items, and destroys it on any frame that list is missing or empty. In
 * between it reads gamepad, keyboard and mouse input, then moves the highlight and scrollbar.
 * Badge sprites load lazily, once, from an AssetBundle or a PNG folder, keyed 1 to 32 by a
 * two-digit name prefix. All state is static, and scrolling shifts every card, so Card_0's y minus
 * 220 serves as the shared scroll offset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace NachoAchievementsGlobalSave
{
    // Public API for other mods to access achievement badges
    public static class MenuPatches
    {
        // Number of badges/achievements (P1-P32)
        public static int GetBadgeCount() { LoadBadgeImages(); return _badgeSprites.Count; }
        
        // Check if badge exists for index (1-based, P1=1, P2=2, etc.)
        public static bool HasBadgeSprite(int index) { LoadBadgeImages(); return _badgeSprites.ContainsKey(index); }
        
        // Get badge sprite by index (1-based)
        public static Sprite GetBadgeSprite(int index) 
        { 
            // LoadBadgeImages returns at once after its first call, so calling it on every lookup
            // is cheap. Only keys 1 to 32 are ever stored, so index 0 or 33 returns null.
            LoadBadgeImages(); 
            return _badgeSprites.ContainsKey(index) ? _badgeSprites[index] : null; 
        }
        
        // Try to load badge images from Badges folder in the mod directory
        private static void LoadBadgeImages()
        {
            // The flag is set before any work is done, so a load that throws or finds nothing is
            // never retried. Every later call sees whatever _badgeSprites held when the first
            // attempt ended, which may be nothing.
            if (_badgesLoaded) return;
            _badgesLoaded = true;
            
            try
            {
                // Get the plugin directory
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                
                // Try AssetBundle first (preferred)
                string bundlePath = Path.Combine(pluginDir, "nachoachievementsbadges");
                
                // The bundle is preferred. The PNG folder is used only when the bundle file is
                // absent or yields no numbered badge. Overlay sprites do not count here, so a
                // bundle that holds only overlays still falls through to the folder.
                if (File.Exists(bundlePath))
                {
                    LoadFromAssetBundle(bundlePath);
                    
                    if (_badgeSprites.Count > 0)
                    {
                        GlobalSavePlugin.Logger.LogInfo($"Loaded {_badgeSprites.Count} badges from AssetBundle");
                        // Returning here skips the PNG fallback entirely once the bundle has
                        // produced at least one numbered badge.
                        return;
                    }
                }
                
                // Fallback: Try to find PNG Badges folder
                _badgesPath = Path.Combine(pluginDir, "Badges");
                
                if (!Directory.Exists(_badgesPath))
                {
                    // The second candidate is "Badges" beside the plugin folder. If the plugin
                    // folder has no parent, GetParent returns null and the same path as before is
                    // checked again.
                    _badgesPath = Path.Combine(Directory.GetParent(pluginDir)?.FullName ?? pluginDir, "Badges");
                }
                
                if (!Directory.Exists(_badgesPath))
                {
                    GlobalSavePlugin.Logger.LogWarning("No AssetBundle or Badges folder found");
                    return;
                }
                
                // By this point _badgesPath names a directory that existed when it was checked,
                // and LoadFromPngFolder reads from that field.
                LoadFromPngFolder();
            }
            catch (Exception ex)
            {
                // Any exception ends badge loading for the whole session, because _badgesLoaded is
                // already true.
                GlobalSavePlugin.Logger.LogError($"Failed to load badges: {ex}");
            }
        }
        
        // Load sprites from Unity AssetBundle
        private static void LoadFromAssetBundle(string bundlePath)
        {
            try
            {
                // Load the asset bundle
                _badgeBundle = AssetBundle.LoadFromFile(bundlePath);
                // AssetBundle.LoadFromFile reports failure by returning null rather than throwing,
                // so this check is the only signal that the bundle could not be opened.
                if (_badgeBundle == null)
                {
                    GlobalSavePlugin.Logger.LogWarning("Failed to load AssetBundle");
                    return;
                }
                
                // Get all sprite names
                var allAssets = _badgeBundle.LoadAllAssets<Sprite>();
                GlobalSavePlugin.Logger.LogInfo($"AssetBundle contains {allAssets.Length} sprites");
                
                // Textures are converted only when the bundle holds no Sprite assets at all. A
                // bundle with even one sprite uses the sprite branch, and any textures in it are
                // ignored.
                if (allAssets.Length == 0)
                {
                    // Try loading as Texture2D and convert to Sprite
                    var textures = _badgeBundle.LoadAllAssets<Texture2D>();
                    GlobalSavePlugin.Logger.LogInfo($"AssetBundle contains {textures.Length} textures");
                    
                    foreach (var tex in textures)
                    {
                        // Each texture gets its own try block, so one texture that cannot become a
                        // sprite is logged and skipped while the rest still load.
                        try
                        {
                            // The sprite covers the whole texture with a centred pivot. For
                            // example, a 256×256 texture becomes a sprite with rect (0,0,256,256)
                            // and pivot (0.5,0.5).
                            var sprite = Sprite.Create(tex, 
                                new Rect(0, 0, tex.width, tex.height), 
                                new Vector2(0.5f, 0.5f));
                            // The match uses the texture's asset name, not any file name, so
                            // naming inside the bundle decides the badge index.
                            MatchAndStoreBadge(tex.name, sprite);
                        }
                        catch (Exception ex)
                        {
                            GlobalSavePlugin.Logger.LogWarning($"Failed to create sprite from {tex.name}: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // Match sprites to badge indices
                    foreach (var sprite in allAssets)
                    {
                        // Sprite names are matched the same way as texture names. A sprite whose
                        // name matches nothing is simply dropped.
                        MatchAndStoreBadge(sprite.name, sprite);
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"AssetBundle load error: {ex.Message}");
            }
        }
        
        // Match asset name to badge index and store
        private static void MatchAndStoreBadge(string name, Sprite sprite)
        {
            // Badge names are like "01_Badge_Firstload", "02_Badge_Echo", etc.
            for (int i = 1; i <= 32; i++)
            {
                // The D2 format pads to two digits, so i = 1 gives "01_" and i = 12 gives "12_". A
                // name such as "1_Badge" therefore never matches any index.
                string prefix = $"{i:D2}_";
                if (name.StartsWith(prefix))
                {
                    // The dictionary indexer overwrites, so if two assets share a prefix the one
                    // enumerated last wins.
                    _badgeSprites[i] = sprite;
                    GlobalSavePlugin.Logger.LogInfo($"Loaded badge {i}: {name}");
                    // The prefixes are distinct, so at most one index can match. Returning here
                    // also stops a numbered name from being checked against the overlay prefixes.
                    return;
                }
            }
            
            // Check for overlay badges
            if (name.StartsWith("Overlay_Unlocked"))
            {
                // Overlay names only need to start with these words. Names that match neither a
                // number nor an overlay prefix are ignored without a log entry.
                _unlockedOverlay = sprite;
                GlobalSavePlugin.Logger.LogInfo($"Loaded overlay: {name}");
            }
            else if (name.StartsWith("Overlay_Locked"))
            {
                _lockedOverlay = sprite;
                GlobalSavePlugin.Logger.LogInfo($"Loaded overlay: {name}");
            }
        }
        
        // Load badges from PNG folder (fallback)
        private static void LoadFromPngFolder()
        {
            try
            {
                GlobalSavePlugin.Logger.LogInfo($"Loading badges from {_badgesPath}");
                
                for (int i = 1; i <= 32; i++)
                {
                    // The pattern needs the two-digit prefix and a .png extension, so
                    // "07_Anything.png" maps to badge 7.
                    string pattern = $"{i:D2}_*.png";
                    string[] files = Directory.GetFiles(_badgesPath, pattern);
                    
                    if (files.Length > 0)
                    {
                        // When several files match one prefix, only the first entry in the order
                        // GetFiles returns is used.
                        Sprite sprite = LoadSpriteFromFile(files[0]);
                        // A file that cannot be read or decoded leaves its index absent, so
                        // HasBadgeSprite reports false for that badge.
                        if (sprite != null)
                        {
                            _badgeSprites[i] = sprite;
                        }
                    }
                }
                
                // Load overlays
                string unlockedPath = Path.Combine(_badgesPath, "Overlay_Unlocked.png");
                string lockedPath = Path.Combine(_badgesPath, "Overlay_Locked.png");
                
                // Overlay files must have these exact names, unlike badges, which only need the
                // numeric prefix.
                if (File.Exists(unlockedPath)) _unlockedOverlay = LoadSpriteFromFile(unlockedPath);
                if (File.Exists(lockedPath)) _lockedOverlay = LoadSpriteFromFile(lockedPath);
                
                GlobalSavePlugin.Logger.LogInfo($"Loaded {_badgeSprites.Count} badge images from PNG");
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"PNG folder load error: {ex.Message}");
            }
        }
        
        // Load a sprite from file using Unity's texture loading
        private static Sprite LoadSpriteFromFile(string filePath)
        {
            try
            {
                // Read file bytes
                byte[] fileData = File.ReadAllBytes(filePath);
                
                // Create texture and load image
                Texture2D tex = new Texture2D(2, 2);
                // The 2×2 texture is only a placeholder. ImageConversion.LoadImage resizes it to
                // the decoded image's size, or returns false when the bytes are not a supported
                // image.
                bool loaded = ImageConversion.LoadImage(tex, fileData);
                
                if (loaded)
                {
                    // Bilinear filtering smooths the badge when it is drawn at a size other than
                    // its native resolution, such as the 70×70 slot on each card.
                    tex.filterMode = FilterMode.Bilinear;
                    
                    // Create sprite from texture
                    return Sprite.Create(
                        tex, 
                        new Rect(0, 0, tex.width, tex.height), 
                        new Vector2(0.5f, 0.5f)
                    );
                }
            }
            catch { }
            
            // This is reached on a decode failure or on any exception, since the catch block is
            // empty. Callers treat null as "no sprite".
            return null;
        }
        
        // Load the game's built-in 3270 font from NachoAchievements
        private static void LoadGameFont()
        {
            // Like badge loading, this runs once. If no font is found, _gameFont stays null and
            // every text element keeps TextMeshPro's default font.
            if (_fontLoaded) return;
            _fontLoaded = true;
            
            try
            {
                // Try to get font from NachoAchievements
                if (_nachoType != null)
                {
                    // This depends on InitializeCache having set _nachoType. That holds on the
                    // path used here, because PostQuickMenuUpdate fills the cache before it calls
                    // CreateEnhancedUI.
                    var fontField = AccessTools.Field(_nachoType, "AchievementsFont");
                    if (fontField != null)
                    {
                        // AchievementsFont is read as a static field. If it holds something other
                        // than a TMP_FontAsset, the "as" cast gives null and the search below
                        // runs.
                        _gameFont = fontField.GetValue(null) as TMP_FontAsset;
                        if (_gameFont != null)
                        {
                            GlobalSavePlugin.Logger.LogInfo("Using NachoAchievements font");
                            return;
                        }
                    }
                }
                
                // Fallback: search for font by name
                var allFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (var font in allFonts)
                {
                    // The first font whose name contains "3270" wins. The order is whatever Unity
                    // returns.
                    if (font.name.Contains("3270"))
                    {
                        _gameFont = font;
                        GlobalSavePlugin.Logger.LogInfo($"Found game font: {font.name}");
                        return;
                    }
                }
                
                // If still not found, use the first available font
                if (allFonts.Length > 0)
                {
                    // This is the last resort: whichever font comes first in the array, if any are
                    // loaded at all.
                    _gameFont = allFonts[0];
                    GlobalSavePlugin.Logger.LogInfo($"Using fallback font: {_gameFont.name}");
                }
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"Failed to load game font: {ex}");
            }
        }

        // Pre-cache reflection results for performance
        private static void InitializeCache()
        {
            // The cache is built once. Any lookup may leave its field null, and every user checks
            // for that, so a missing type quietly disables the features that need it.
            if (_cacheInitialized) return;
            
            // If this type is not found, PostQuickMenuUpdate returns on every frame and no custom
            // UI is ever built.
            _nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");
            if (_nachoType != null)
            {
                // These four fields are later read as statics with GetValue(null), so they must be
                // static members of that type.
                _achievementsTextField = AccessTools.Field(_nachoType, "AchievementsText");
                _achievementsField = AccessTools.Field(_nachoType, "Achievements");
                _tmpField = AccessTools.Field(_nachoType, "TMP");
                _prevTextField = AccessTools.Field(_nachoType, "prevText");
            }
            
            _gameNetworkManagerType = AccessTools.TypeByName("GameNetworkManager");
            if (_gameNetworkManagerType != null)
            {
                // Instance is read as a static property. localPlayerController is then read from
                // the object it returns, in CloseAchievementsMenu.
                _gnmInstanceProp = AccessTools.Property(_gameNetworkManagerType, "Instance");
                _localPlayerField = AccessTools.Field(_gameNetworkManagerType, "localPlayerController");
            }
            
            _cacheInitialized = true;
        }

        // Postfix: called after QuickMenuManager.Update() to add navigation and enhance UI
        public static void PostQuickMenuUpdate(object __instance)
        {
            // The whole frame runs inside a try block, so a failure is logged instead of escaping
            // into the patched update method.
            try
            {
                // Initialize cache on first call
                if (!_cacheInitialized) InitializeCache();
                
                // Without the type or the list field there is nothing to mirror, so the method
                // exits before touching any input state.
                if (_nachoType == null || _achievementsTextField == null) return;
                
                var achievementsText = _achievementsTextField.GetValue(null) as IList;
                // A missing or empty list is treated as "menu closed". CleanupUI then runs on
                // every such frame, and it resets the selection and the keyboard flags each time,
                // even when no UI exists.
                if (achievementsText == null || achievementsText.Count == 0)
                {
                    // Clean up when menu is closed
                    CleanupUI();
                    return;
                }

                // Create enhanced UI if not already created
                if (_uiContainer == null)
                {
                    // _uiContainer doubles as the "built" marker. If CreateEnhancedUI returns
                    // before creating it, for example when there is no canvas, the build is tried
                    // again next frame.
                    CreateEnhancedUI(achievementsText);
                    _selectedIndex = 0;
                }

                // Detect input mode
                DetectInputMode();

                // Process gamepad input
                Gamepad gamepad = Gamepad.current;
                if (gamepad != null)
                {
                    // Gamepad and keyboard are both handled in the same frame, so each can move
                    // the selection once per frame.
                    HandleGamepadInput(gamepad, achievementsText);
                }
                
                // Process keyboard input
                Keyboard keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    // If the gamepad handler closed the menu, the list is already empty here.
                    // NavigateUp and NavigateDown then do nothing, because the index check fails:
                    // it is 0, and the upper bound is Count − 1 = −1.
                    HandleKeyboardInput(keyboard, achievementsText);
                }

                // Always clear mouse TextMeshPro descriptions (replaced by our UI)
                ClearMouseDescription();

                // UpdateUI comes after navigation, so the highlight and scrollbar show this
                // frame's selection and scroll.
                UpdateUI(achievementsText);
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"Menu update failed: {ex}");
            }
        }

        // Detect if user is using controller or mouse
        private static void DetectInputMode()
        {
            // Check for controller input
            var gamepad = Gamepad.current;
            if (gamepad != null)
            {
                // The stick threshold of 0.3 is lower than the 0.5 used for navigation. A slight
                // tilt therefore switches to controller mode without moving the selection.
                bool hasControllerInput = 
                    gamepad.dpad.up.isPressed || 
                    gamepad.dpad.down.isPressed ||
                    Mathf.Abs(gamepad.leftStick.y.ReadValue()) > 0.3f ||
                    gamepad.buttonSouth.isPressed ||
                    gamepad.buttonEast.isPressed;
                
                if (hasControllerInput)
                {
                    _lastControllerInput = Time.time;
                    _isControllerMode = true;
                }
            }
            
            // Check for keyboard input
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Arrow keys and W/S count as controller-style input. Escape and mouse buttons do
                // not.
                bool hasKeyboardInput = 
                    keyboard.upArrowKey.isPressed || 
                    keyboard.downArrowKey.isPressed ||
                    keyboard.wKey.isPressed ||
                    keyboard.sKey.isPressed;
                
                if (hasKeyboardInput)
                {
                    _lastControllerInput = Time.time;
                    _isControllerMode = true;
                }
            }
            
            // Check for mouse movement (switch to mouse mode)
            var mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 mouseDelta = mouse.delta.ReadValue();
                // The delta is the mouse movement for this frame, so a magnitude above 5 filters
                // out small jitter.
                bool mouseMoved = mouseDelta.magnitude > 5f;
                
                if (mouseMoved)
                {
                    _lastMouseInput = Time.time;
                    // Switch to mouse mode after 0.5 second of mouse movement
                    if (_isControllerMode && Time.time - _lastControllerInput > 0.5f)
                    {
                        _isControllerMode = false;
                    }
                }
            }
        }

        // Clear mouse-over descriptions (TextMeshPro panel shown when hovering)
        private static void ClearMouseDescription()
        {
            try
            {
                // Destroy the description TMP object
                if (_tmpField != null)
                {
                    // The TMP field holds the hover description object. After it is destroyed the
                    // field is set to null, so later frames skip the Destroy call until something
                    // assigns the field again.
                    var tmpObj = _tmpField.GetValue(null);
                    if (tmpObj != null)
                    {
                        UnityEngine.Object.Destroy(tmpObj as UnityEngine.Object);
                        _tmpField.SetValue(null, null);
                    }
                }
                
                // Clear the prevText to prevent it from reappearing
                if (_prevTextField != null)
                {
                    // prevText is cleared together with the destroyed object, so the description
                    // state stays consistent.
                    _prevTextField.SetValue(null, string.Empty);
                }
                
                // Hide any enabled achievement text panels
                if (_achievementsTextField != null)
                {
                    var achievementsText = _achievementsTextField.GetValue(null) as IList;
                    if (achievementsText != null)
                    {
                        foreach (var item in achievementsText)
                        {
                            var go = item as GameObject;
                            // Only active items are toggled. Items that are already inactive are
                            // left untouched.
                            if (go != null && go.activeSelf)
                            {
                                go.SetActive(false);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // Track input state
        private static bool _wasStartPressed = false;
        /// <summary>
        /// Each _was flag stores the previous frame's state. Comparing it with the current frame
        /// detects a press (false→true) or a release (true→false) exactly once.
        /// </summary>
        private static bool _wasBPressed = false;
        private static bool _wasDPadUpPressed = false;
        private static bool _wasDPadDownPressed = false;
        /// <summary>
        /// This timer counts down by Time.deltaTime and gates repeated steps while the stick is
        /// held.
        /// </summary>
        private static float _stickScrollCooldown = 0f;
        /// <summary>
        /// This 0.12 s delay is also the repeat interval for held keys after their initial delay.
        /// </summary>
        private const float STICK_SCROLL_DELAY = 0.12f;
        
        // Track keyboard input state
        private static bool _wasUpArrowPressed = false;
        private static bool _wasDownArrowPressed = false;
        private static bool _wasEscapePressed = false;
        /// <summary>
        /// Held-key timer. It is set to 0.4 s after a new press and to 0.12 s after each repeat.
        /// </summary>
        private static float _keyboardScrollCooldown = 0f;
        
        // Track input mode (controller vs mouse)
        private static bool _isControllerMode = false;
        /// <summary>
        /// These timestamps are in Time.time seconds. _lastControllerInput decides whether mouse
        /// movement may take over.
        /// </summary>
        private static float _lastControllerInput = 0f;
        private static float _lastMouseInput = 0f;
        private static bool _wasMouseLeftPressed = false;
        /// <summary>
        /// This flag persists across frames, so a drag continues while the button stays down.
        /// </summary>
        private static bool _isDraggingScrollbar = false;

        // Handle gamepad input for navigation
        private static void HandleGamepadInput(Gamepad gamepad, IList achievementsText)
        {
            bool isStartPressed = gamepad.startButton.isPressed;
            bool isBPressed = gamepad.buttonEast.isPressed;
            
            bool isDpadUp = gamepad.dpad.up.isPressed;
            bool isDpadDown = gamepad.dpad.down.isPressed;
            float leftStickY = gamepad.leftStick.y.ReadValue();
            
            // Close menu on button release
            if (_wasStartPressed && !isStartPressed)
            {
                CloseAchievementsMenu(achievementsText);
            }
            else if (_wasBPressed && !isBPressed)
            {
                CloseAchievementsMenu(achievementsText);
            }
            
            // D-pad navigation (single item at a time)
            if (isDpadUp && !_wasDPadUpPressed)
            {
                NavigateUp(achievementsText);
            }
            if (isDpadDown && !_wasDPadDownPressed)
            {
                NavigateDown(achievementsText);
            }
            
            // Analog stick navigation (single item with delay)
            _stickScrollCooldown -= Time.deltaTime;
            if (_stickScrollCooldown <= 0f)
            {
                if (leftStickY > 0.5f)
                {
                    NavigateUp(achievementsText);
                    _stickScrollCooldown = STICK_SCROLL_DELAY;
                }
                else if (leftStickY < -0.5f)
                {
                    NavigateDown(achievementsText);
                    _stickScrollCooldown = STICK_SCROLL_DELAY;
                }
            }
            
            // Update button states
            _wasStartPressed = isStartPressed;
            _wasBPressed = isBPressed;
            _wasDPadUpPressed = isDpadUp;
            _wasDPadDownPressed = isDpadDown;
        }
        
        // Handle keyboard input for navigation
        private static void HandleKeyboardInput(Keyboard keyboard, IList achievementsText)
        {
            // Arrow and W/S are merged. Pressing W while Up is already held is therefore not a new
            // press.
            bool isUpPressed = keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed;
            bool isDownPressed = keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed;
            bool isEscapePressed = keyboard.escapeKey.isPressed;
            
            // Close menu on Escape release
            if (_wasEscapePressed && !isEscapePressed)
            {
                CloseAchievementsMenu(achievementsText);
            }
            
            // Single press navigation
            if (isUpPressed && !_wasUpArrowPressed)
            {
                NavigateUp(achievementsText);
                _keyboardScrollCooldown = 0.4f; // Longer delay for initial scroll
            }
            else if (isDownPressed && !_wasDownArrowPressed)
            {
                NavigateDown(achievementsText);
                _keyboardScrollCooldown = 0.4f;
            }
            // Hold navigation (smooth continuous scroll)
            else if (_keyboardScrollCooldown > 0f)
            {
                _keyboardScrollCooldown -= Time.deltaTime;
            }
            else if (_keyboardScrollCooldown <= 0f)
            {
                // A repeat needs the key held both now and last frame. Holding Down from t = 0
                // gives a step at 0, then steps roughly every 0.12 s from about 0.4 s, each a
                // frame late because counting down and firing happen in separate frames.
                if (isUpPressed && _wasUpArrowPressed)
                {
                    NavigateUp(achievementsText);
                    _keyboardScrollCooldown = STICK_SCROLL_DELAY; // Fast repeat
                }
                else if (isDownPressed && _wasDownArrowPressed)
                {
                    NavigateDown(achievementsText);
                    _keyboardScrollCooldown = STICK_SCROLL_DELAY;
                }
            }
            
            // Update key states
            _wasUpArrowPressed = isUpPressed;
            _wasDownArrowPressed = isDownPressed;
            _wasEscapePressed = isEscapePressed;
        }
        
        // Navigate up (single item)
        private static void NavigateUp(IList achievementsText)
        {
            // Navigation stops at the top rather than wrapping. Nothing is scrolled or redrawn
            // when the selection is already at 0.
            if (_selectedIndex > 0)
            {
                _selectedIndex--;
                ScrollToSelectedItem(achievementsText);
                UpdateDescription();
            }
        }
        
        // Navigate down (single item)
        private static void NavigateDown(IList achievementsText)
        {
            // The upper bound comes from the original list, not the card count. On an empty list
            // Count − 1 is −1, so the selection never moves.
            if (_selectedIndex < achievementsText.Count - 1)
            {
                _selectedIndex++;
                ScrollToSelectedItem(achievementsText);
                UpdateDescription();
            }
        }
        
        // Scroll to ensure selected item is visible
        private static void ScrollToSelectedItem(IList achievementsText)
        {
            // The visible window is ±200 in the content area's local space. The area itself is 500
            // tall, so ±250 are its clipped edges, and the extra 20 keeps the card clear of the
            // edge.
            if (achievementsText.Count == 0 || _contentArea == null) return;
            
            // Card height: 70 height + 8 spacing = 78 per card
            
            var selectedCard = _contentArea.transform.Find($"Card_{_selectedIndex}");
            if (selectedCard == null) return;
            
            var cardRect = selectedCard.GetComponent<RectTransform>();
            if (cardRect == null) return;
            
            float cardY = cardRect.anchoredPosition.y;
            float visibleTop = 200f;  // Top of visible area
            float visibleBottom = -200f;  // Bottom of visible area
            
            // Check if card is above visible area
            if (cardY > visibleTop)
            {
                // Going up: if earlier scrolling left card 0 at y = 288, then 288 − 200 + 20 =
                // 108. All cards shift down 108, putting card 0 at 180.
                float scrollAmount = cardY - visibleTop + 20f; // Add some padding
                ScrollAllCards(-scrollAmount);
            }
            // Check if card is below visible area
            else if (cardY < visibleBottom)
            {
                // Going down from the start: card 6 sits at 220 − 6·78 = −248, so −200 + 248 + 20
                // = 68. Cards shift up 68 and card 6 lands at −180.
                float scrollAmount = visibleBottom - cardY + 20f; // Add some padding
                ScrollAllCards(scrollAmount);
            }
        }
        
        // Scroll all cards vertically (instant jump)
        private static void ScrollAllCards(float delta)
        {
            if (_contentArea == null) return;
            
            foreach (Transform child in _contentArea.transform)
            {
                // The highlight is skipped because UpdateUI copies the selected card's position
                // onto it each frame.
                if (child.name == "SelectionHighlight") continue; // Don't move highlight
                
                var rect = child.GetComponent<RectTransform>();
                if (rect != null)
                {
                    // This shift is not clamped. Wheel and drag handlers clamp their own target,
                    // but selection scrolling does not.
                    rect.anchoredPosition += new Vector2(0, delta);
                }
            }
        }
        
        // Scroll all achievement items vertically
        private static void ScrollAllItems(IList achievementsText, float delta)
        {
            // This moves the original list items, not the cards, so the Card_0-based scroll offset
            // is unaffected.
            foreach (var item in achievementsText)
            {
                var go = item as GameObject;
                if (go != null)
                {
                    var rect = go.GetComponent<RectTransform>();
                    if (rect != null)
                    {
                        rect.anchoredPosition += new Vector2(0, delta);
                    }
                }
            }
        }
        
        // Create enhanced UI elements
        private static void CreateEnhancedUI(IList achievementsText)
        {
            try
            {
                // Get canvas from NachoAchievements
                var canvasField = AccessTools.Field(_nachoType, "AchievementsCanvas");
                // The canvas is read fresh from the static AchievementsCanvas field. If it is
                // null, nothing has been created yet, so the next frame retries.
                Canvas canvas = canvasField?.GetValue(null) as Canvas;
                if (canvas == null) return;
                
                // Create background panel
                _uiContainer = new GameObject("EnhancedAchievementsUI");
                // Passing false to SetParent keeps the new object's local position and scale
                // rather than preserving its world placement.
                _uiContainer.transform.SetParent(canvas.transform, false);
                
                // AddComponent<RectTransform> replaces the plain Transform. The container is a
                // fixed 750×700 area centred on the canvas.
                var containerRect = _uiContainer.AddComponent<RectTransform>();
                containerRect.anchorMin = new Vector2(0.5f, 0.5f);
                containerRect.anchorMax = new Vector2(0.5f, 0.5f);
                containerRect.pivot = new Vector2(0.5f, 0.5f);
                containerRect.anchoredPosition = Vector2.zero;
                containerRect.sizeDelta = new Vector2(750, 700);

                // Main background panel
                _backgroundPanel = CreatePanel(_uiContainer.transform, "BackgroundPanel", 
                    Vector2.zero, new Vector2(700, 680), new Color(0.05f, 0.05f, 0.08f, 0.97f));

                // Outer border
                var outerBorder = CreatePanel(_backgroundPanel.transform, "OuterBorder",
                    Vector2.zero, new Vector2(704, 684), new Color(0.4f, 0.35f, 0.15f, 1f));
                // UI children draw in sibling order. Moving the 704×684 border to index 0 makes
                // every later child draw over it.
                outerBorder.transform.SetAsFirstSibling();
                
                // Inner border for depth
                var innerBorder = CreatePanel(_backgroundPanel.transform, "InnerBorder",
                    Vector2.zero, new Vector2(702, 682), new Color(0.2f, 0.18f, 0.08f, 1f));
                // Index 1 places the inner border right after the outer border and before the
                // header, progress bar and content.
                innerBorder.transform.SetSiblingIndex(1);

                // Title bar (lower to avoid overlap with game header)
                var titleBar = CreatePanel(_backgroundPanel.transform, "Header",
                    new Vector2(0, 300), new Vector2(680, 70), new Color(0.12f, 0.1f, 0.06f, 1f));
                
                // Load font
                LoadGameFont();

                // Title text with 3270 font (centered, larger)
                var titleText = new GameObject("TitleText");
                titleText.transform.SetParent(titleBar.transform, false);
                _titleText = titleText.AddComponent<TextMeshProUGUI>();
                _titleText.text = "★ 도 전 과 제 ★";
                if (_gameFont != null) _titleText.font = _gameFont;
                _titleText.fontSize = 36;
                _titleText.alignment = TextAlignmentOptions.Center;
                _titleText.color = ACCENT_COLOR;
                _titleText.fontStyle = FontStyles.Bold;
                _titleText.characterSpacing = 8f;
                var titleRect = titleText.GetComponent<RectTransform>();
                // Stretched anchors with a zero sizeDelta make the text rect exactly fill the
                // header.
                titleRect.anchorMin = Vector2.zero;
                titleRect.anchorMax = Vector2.one;
                titleRect.sizeDelta = Vector2.zero;

                // Progress bar background (lower to avoid overlap with header)
                var progressBg = CreatePanel(_backgroundPanel.transform, "ProgressBg",
                    new Vector2(0, 255), new Vector2(660, 25), new Color(0.15f, 0.15f, 0.18f, 1f));
                
                // Progress bar fill
                var progressFill = new GameObject("ProgressFill");
                progressFill.transform.SetParent(progressBg.transform, false);
                var fillImage = progressFill.AddComponent<Image>();
                fillImage.color = ACCENT_COLOR;
                var fillRect = progressFill.GetComponent<RectTransform>();
                // The fill is pinned to the left edge, and its width comes from anchorMax.x, which
                // UpdateProgressBar sets to the completed fraction. Zero offsets keep it flush
                // with that fraction.
                fillRect.anchorMin = new Vector2(0, 0);
                fillRect.anchorMax = new Vector2(0, 1);
                fillRect.pivot = new Vector2(0, 0.5f);
                fillRect.offsetMin = Vector2.zero;
                fillRect.offsetMax = Vector2.zero;

                // Calculate progress bar max width (same as background)
                float barMaxWidth = 660f;

                // Progress text
                var progressTextObj = new GameObject("ProgressText");
                progressTextObj.transform.SetParent(progressBg.transform, false);
                _progressText = progressTextObj.AddComponent<TextMeshProUGUI>();
                if (_gameFont != null) _progressText.font = _gameFont;
                _progressText.fontSize = 16;
                _progressText.alignment = TextAlignmentOptions.Center;
                _progressText.color = Color.white;
                var progressTextRect = progressTextObj.GetComponent<RectTransform>();
                progressTextRect.anchorMin = Vector2.zero;
                progressTextRect.anchorMax = Vector2.one;
                progressTextRect.sizeDelta = Vector2.zero;

                // Initialize progress bar fill
                UpdateProgressBar(progressFill, barMaxWidth);

                // Content area container
                _contentArea = new GameObject("ContentArea");
                _contentArea.transform.SetParent(_backgroundPanel.transform, false);
                var contentRect = _contentArea.AddComponent<RectTransform>();
                // Content area: from slightly up to avoid progress bar, extends down
                contentRect.anchoredPosition = new Vector2(0, -30);
                contentRect.sizeDelta = new Vector2(670, 500);
                
                // Add mask to clip content
                var contentImage = _contentArea.AddComponent<Image>();
                // Mask needs a Graphic to define its shape. A nearly transparent Image combined
                // with showMaskGraphic = false clips the cards to this rect without drawing it.
                contentImage.color = new Color(0, 0, 0, 0.01f);
                var mask = _contentArea.AddComponent<Mask>();
                mask.showMaskGraphic = false;

                // Create enhanced achievement cards inside content area
                CreateAchievementCards(achievementsText, _contentArea.transform, 650);
                
                // Scrollbar background (right side)
                _scrollbarBg = CreatePanel(_backgroundPanel.transform, "ScrollbarBg",
                    new Vector2(335, -30), new Vector2(8, 480), new Color(0.2f, 0.2f, 0.25f, 0.6f));
                
                // Scrollbar handle
                _scrollbarHandle = CreatePanel(_scrollbarBg.transform, "ScrollbarHandle",
                    new Vector2(0, 200), new Vector2(8, 60), ACCENT_COLOR);

                // Description panel
                _descriptionPanel = CreatePanel(_backgroundPanel.transform, "DescriptionPanel",
                    new Vector2(0, -305), new Vector2(680, 60), new Color(0.08f, 0.08f, 0.1f, 1f));
                
                // Description text with game font
                var descTextObj = new GameObject("DescriptionText");
                descTextObj.transform.SetParent(_descriptionPanel.transform, false);
                _descriptionText = descTextObj.AddComponent<TextMeshProUGUI>();
                _descriptionText.text = "▲ ▼ 도전과제를 선택하세요";
                if (_gameFont != null) _descriptionText.font = _gameFont;
                _descriptionText.fontSize = 18;
                _descriptionText.alignment = TextAlignmentOptions.Center;
                _descriptionText.color = new Color(0.7f, 0.7f, 0.7f, 1f);
                var descTextRect = descTextObj.GetComponent<RectTransform>();
                descTextRect.anchorMin = Vector2.zero;
                descTextRect.anchorMax = Vector2.one;
                descTextRect.sizeDelta = Vector2.zero;

                // Hide original achievements text
                HideOriginalItems(achievementsText);
                
                // Initialize first selection
                if (achievementsText.Count > 0)
                {
                    _selectedIndex = 0;
                    UpdateDescription();
                }
            }
            catch (Exception ex)
            {
                // If an exception happens after _uiContainer was assigned, the partial UI stays up
                // and is not rebuilt until CleanupUI runs.
                GlobalSavePlugin.Logger.LogError($"Failed to create enhanced UI: {ex}");
            }
        }
        
        // Update progress bar visual
        private static void UpdateProgressBar(GameObject progressFill, float maxWidth)
        {
            try
            {
                // The "as" cast yields null if the field's runtime type is not exactly this nested
                // dictionary type. The method then does nothing.
                var achievements = _achievementsField?.GetValue(null) 
                    as Dictionary<string, Dictionary<string, string>>;
                if (achievements == null) return;
                
                // An entry counts as unlocked only when its "completed" value is exactly "True".
                // For example, 12 such entries out of 32 give progress 0.375.
                var unlocked = achievements.Count(a => 
                    a.Value.ContainsKey("completed") && a.Value["completed"] == "True");
                var total = achievements.Count;
                float progress = total > 0 ? (float)unlocked / total : 0f;
                // With zero entries, progress is 0 and the bar is not treated as complete, because
                // of the total > 0 check.
                bool isComplete = unlocked == total && total > 0;
                
                // Update fill size
                var fillRect = progressFill.GetComponent<RectTransform>();
                var fillImage = progressFill.GetComponent<Image>();
                fillRect.anchorMin = new Vector2(0, 0);
                // The fill covers this fraction of the background width. At 0.375 that is 0.375 ×
                // 660 = 247.5 units.
                fillRect.anchorMax = new Vector2(progress, 1);
                fillRect.offsetMin = Vector2.zero;
                fillRect.offsetMax = Vector2.zero;
                
                if (isComplete)
                {
                    // Gold gradient animation for 100%
                    var animator = progressFill.GetComponent<RainbowGradientAnimator>();
                    // The animator is added and configured only if none is present, so calling
                    // this again keeps the existing component's settings.
                    if (animator == null)
                    {
                        animator = progressFill.AddComponent<RainbowGradientAnimator>();
                        animator.speed = 0.4f;
                        animator.waveLength = 0.6f;
                        animator.saturation = 0.65f;
                        animator.brightness = 0.95f;
                    }
                    
                    // Remove pulse animator if exists
                    var pulseAnim = progressFill.GetComponent<ProgressGlowAnimator>();
                    if (pulseAnim != null)
                    {
                        // Unity's Destroy takes effect at the end of the frame, so the component
                        // still exists for the rest of this frame.
                        UnityEngine.Object.Destroy(pulseAnim);
                    }
                }
                else if (fillImage != null)
                {
                    // Remove rainbow animator for normal progress
                    var rainbowAnim = progressFill.GetComponent<RainbowGradientAnimator>();
                    if (rainbowAnim != null)
                    {
                        UnityEngine.Object.Destroy(rainbowAnim);
                    }
                    
                    // Standard yellow color for in-progress
                    fillImage.color = ACCENT_COLOR;
                    
                    // Add pulse glow animation if there's some progress
                    if (progress > 0.01f)
                    {
                        var pulseAnimator = progressFill.GetComponent<ProgressGlowAnimator>();
                        if (pulseAnimator == null)
                        {
                            pulseAnimator = progressFill.AddComponent<ProgressGlowAnimator>();
                            pulseAnimator.pulseSpeed = 3f;
                            pulseAnimator.minAlpha = 0.4f;
                            pulseAnimator.maxAlpha = 0.9f;
                            pulseAnimator.glowWidth = 12f;
                        }
                    }
                }
                
                // Update progress text
                if (_progressText != null)
                {
                    if (isComplete)
                    {
                        // At 100% the text switches to the completion banner in bold dark text,
                        // which contrasts with the animated fill.
                        _progressText.text = $"★ {unlocked}/{total} (100%) - 완전 정복! ★";
                        _progressText.color = new Color(0.15f, 0.1f, 0f, 1f); // Dark text on gold background
                        _progressText.fontStyle = FontStyles.Bold;
                    }
                    else
                    {
                        // F1 formats one decimal place, so 12 of 32 shows "12/32 (37.5%)".
                        _progressText.text = $"{unlocked}/{total} ({progress * 100:F1}%)";
                        _progressText.color = Color.white;
                        _progressText.fontStyle = FontStyles.Normal;
                    }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// _gameFont is null until LoadGameFont finds a font. While it is null, every font
        /// assignment is skipped and TextMeshPro's default font is used.
        /// </summary>
        private static TMP_FontAsset _gameFont = null;
        private static bool _fontLoaded = false;
        
        // Create achievement cards with better visuals
        private static void CreateAchievementCards(IList achievementsText, Transform parent, float cardWidth)
        {
            // Without the achievements dictionary, neither the cards nor the selection highlight
            // are created. UpdateUI then skips the highlight, and Find returns null for every
            // card.
            var achievements = _achievementsField?.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
            if (achievements == null) return;
            
            // Load badge images
            LoadBadgeImages();
            
            // Load the game's font
            LoadGameFont();
            
            // Card i pairs the i-th dictionary key with the i-th list item and with badge i + 1.
            // The three must share one order. UpdateDescription indexes Keys.ToArray the same way.
            string[] achievementNames = achievements.Keys.ToArray();
            
            // Card layout - positions within the content area (centered at 0,0)
            float startY = 220;  // Start from top
            // 70 height plus 8 spacing gives a 78-unit step. The values 220, 70 and 8 are repeated
            // in the scroll, drag and scrollbar code and must stay in sync.
            float cardHeight = 70;
            float cardSpacing = 8;
            
            // Selection highlight (behind all cards)
            _selectionHighlight = CreatePanel(parent, "SelectionHighlight",
                new Vector2(0, startY), new Vector2(cardWidth, cardHeight), 
                HIGHLIGHT_COLOR);
            // As the first child, the highlight draws beneath every card. The cards are 0.9 alpha,
            // so it shows through faintly.
            _selectionHighlight.transform.SetAsFirstSibling();
            
            // The loop stops at the shorter of the list and the key array, so extra entries on
            // either side get no card.
            for (int i = 0; i < achievementsText.Count && i < achievementNames.Length; i++)
            {
                var achievementName = achievementNames[i];
                var achievement = achievements[achievementName];
                bool isCompleted = achievement.ContainsKey("completed") && 
                    achievement["completed"] == "True";
                
                // Calculate vertical position
                float yPos = startY - i * (cardHeight + cardSpacing);
                
                // Card container
                var cardContainer = CreatePanel(parent, $"Card_{i}",
                    new Vector2(0, yPos), new Vector2(cardWidth, cardHeight), 
                    isCompleted ? new Color(0.12f, 0.18f, 0.12f, 0.9f) : new Color(0.1f, 0.1f, 0.12f, 0.9f));
                
                // Add border
                var border = CreatePanel(cardContainer.transform, "Border",
                    Vector2.zero, new Vector2(cardWidth + 2, cardHeight + 2), 
                    isCompleted ? new Color(0.4f, 0.6f, 0.3f, 0.5f) : new Color(0.3f, 0.3f, 0.35f, 0.5f));
                border.transform.SetAsFirstSibling();
                
                // Achievement icon (badge image if available, otherwise symbol)
                // Badge index is 1-32 corresponding to P1-P32
                int badgeIndex = i + 1; // 0-based to 1-based
                // A badge image needs both a loaded sprite for index i + 1 and a completed
                // achievement. Locked entries always show a symbol.
                bool hasBadge = _badgeSprites.ContainsKey(badgeIndex);
                bool showBadgeImage = hasBadge && isCompleted;
                
                // Icon background (only shown if not completed or no badge)
                var iconBg = CreatePanel(cardContainer.transform, "IconBg",
                    new Vector2(-cardWidth/2 + 45, 0), new Vector2(75, 75), 
                    showBadgeImage ? Color.clear : (isCompleted ? ACCENT_COLOR : LOCKED_COLOR));
                
                if (showBadgeImage)
                {
                    // Show badge image for completed achievements
                    var badgeObj = new GameObject("BadgeImage");
                    badgeObj.transform.SetParent(iconBg.transform, false);
                    var badgeImage = badgeObj.AddComponent<Image>();
                    badgeImage.sprite = _badgeSprites[badgeIndex];
                    // preserveAspect keeps non-square badge art undistorted inside the 70×70 rect.
                    badgeImage.preserveAspect = true;
                    var badgeRect = badgeObj.GetComponent<RectTransform>();
                    badgeRect.sizeDelta = new Vector2(70, 70);
                    badgeRect.anchoredPosition = Vector2.zero;
                }
                else
                {
                    // Show symbol for pending achievements or if no badge
                    CreatePanel(iconBg.transform, "IconInner",
                        Vector2.zero, new Vector2(65, 65), 
                        isCompleted ? new Color(0.2f, 0.15f, 0.05f, 1f) : new Color(0.25f, 0.25f, 0.28f, 1f));
                    
                    // Icon symbol
                    var symbolObj = new GameObject("Symbol");
                    symbolObj.transform.SetParent(iconBg.transform, false);
                    var symbolText = symbolObj.AddComponent<TextMeshProUGUI>();
                    // Completed entries without a badge get a check mark on a dark gold tile.
                    // Locked entries get a grey question mark.
                    symbolText.text = isCompleted ? "✓" : "?";
                    symbolText.fontSize = isCompleted ? 28 : 32;
                    symbolText.alignment = TextAlignmentOptions.Center;
                    symbolText.color = isCompleted ? ACCENT_COLOR : new Color(0.5f, 0.5f, 0.5f, 1f);
                    symbolText.fontStyle = FontStyles.Bold;
                    var symbolRect = symbolObj.GetComponent<RectTransform>();
                    symbolRect.sizeDelta = new Vector2(55, 55);
                }
                
                // Card title
                var titleObj = new GameObject("Title");
                titleObj.transform.SetParent(cardContainer.transform, false);
                var titleText = titleObj.AddComponent<TextMeshProUGUI>();
                // Get display text from the original achievement item
                var achievementItem = achievementsText[i] as GameObject;
                var originalText = achievementItem?.GetComponent<TextMeshProUGUI>();
                titleText.text = originalText?.text ?? achievementName;
                
                if (_gameFont != null) titleText.font = _gameFont;
                titleText.fontSize = 20;
                titleText.alignment = TextAlignmentOptions.Left;
                titleText.color = isCompleted ? COMPLETED_COLOR : new Color(0.85f, 0.85f, 0.85f, 1f);
                titleText.fontStyle = isCompleted ? FontStyles.Bold : FontStyles.Normal;
                
                var titleRect = titleObj.GetComponent<RectTransform>();
                // Title and status are offset 40 to the right of the card centre to clear the
                // icon. The title sits 8 above the centre and the status 15 below it.
                titleRect.anchoredPosition = new Vector2(40, 8);
                titleRect.sizeDelta = new Vector2(cardWidth - 100, 30);
                
                // Status text
                var statusObj = new GameObject("Status");
                statusObj.transform.SetParent(cardContainer.transform, false);
                var statusText = statusObj.AddComponent<TextMeshProUGUI>();
                statusText.text = isCompleted ? "★ 달성 완료" : "○ 미달성";
                if (_gameFont != null) statusText.font = _gameFont;
                statusText.fontSize = 14;
                statusText.alignment = TextAlignmentOptions.Left;
                statusText.color = isCompleted ? new Color(0.7f, 0.7f, 0.4f, 1f) : new Color(0.5f, 0.5f, 0.5f, 1f);
                
                var statusRect = statusObj.GetComponent<RectTransform>();
                statusRect.anchoredPosition = new Vector2(40, -15);
                statusRect.sizeDelta = new Vector2(cardWidth - 100, 20);
            }
        }
        
        // Hide original achievement items (they will be replaced by our cards)
        private static void HideOriginalItems(IList achievementsText)
        {
            // Deactivate the original items (they still have their own logic)
            foreach (var item in achievementsText)
            {
                var go = item as GameObject;
                if (go != null)
                {
                    // Each item is both deactivated and moved to (−9999, −9999), so it stays out
                    // of view even if something reactivates it.
                    go.SetActive(false);
                    // Move them off-screen
                    var rect = go.GetComponent<RectTransform>();
                    if (rect != null)
                    {
                        rect.anchoredPosition = new Vector2(-9999, -9999);
                    }
                }
            }
            
            // Also hide the original achievements text container
            try
            {
                // The canvas is looked up again through reflection. Only its direct children are
                // scanned, so a matching object nested deeper is not hidden.
                var canvasField = AccessTools.Field(_nachoType, "AchievementsCanvas");
                Canvas canvas = canvasField?.GetValue(null) as Canvas;
                if (canvas != null)
                {
                    // Find and deactivate the original AchievementsText container
                    foreach (Transform child in canvas.transform)
                    {
                        // The custom root is named "EnhancedAchievementsUI", so this prefix test
                        // never hides it.
                        if (child.gameObject.name.StartsWith("AchievementsText"))
                        {
                            child.gameObject.SetActive(false);
                        }
                    }
                }
            }
            catch { }
        }
        
        // Re-parent existing achievement text items to the given scroll area
        private static void ReparentAchievementItems(IList achievementsText, Transform parent)
        {
            // The items are laid out 75 units apart from y = 250 at x = −50. For example, item 3
            // lands at 250 − 225 = 25.
            float itemHeight = 75;
            float startY = 250;
            
            for (int i = 0; i < achievementsText.Count; i++)
            {
                var item = achievementsText[i] as GameObject;
                if (item == null) continue;
                
                // Re-parent to our scroll area
                item.transform.SetParent(parent, false);
                
                var rect = item.GetComponent<RectTransform>();
                if (rect != null)
                {
                    rect.anchoredPosition = new Vector2(-50, startY - i * itemHeight);
                }
            }
        }

        // Helper to create panels
        private static GameObject CreatePanel(Transform parent, string name, Vector2 position, 
            Vector2 size, Color color)
        {
            // Image requires a RectTransform, so adding it converts the transform. The
            // GetComponent<RectTransform> below therefore always succeeds.
            var panel = new GameObject(name);
            panel.transform.SetParent(parent, false);
            
            var image = panel.AddComponent<Image>();
            image.color = color;
            
            var rect = panel.GetComponent<RectTransform>();
            // The default anchors are centred, so the position is an offset from the parent's
            // centre rather than from a corner.
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            
            return panel;
        }

        // Style the achievement text items
        private static void StyleAchievementItems(IList achievementsText)
        {
        }
        
        // Update progress text
        private static void UpdateProgressText()
        {
            try
            {
                // The same "completed == True" rule as the progress bar is used here, but this
                // only writes a labelled text. For example, 12/32 shows 37.5.
                if (_progressText == null) return;
                
                var achievements = _achievementsField?.GetValue(null) 
                    as Dictionary<string, Dictionary<string, string>>;
                if (achievements == null) return;
                
                int totalCount = achievements.Count;
                int unlockedCount = achievements.Count(a => 
                    a.Value.ContainsKey("completed") && a.Value["completed"] == "True");
                
                // Here the percentage is scaled by 100 before formatting, whereas
                // UpdateProgressBar multiplies inside the format string.
                float progress = totalCount > 0 ? (float)unlockedCount / totalCount * 100 : 0;
                _progressText.text = $"진행률: {unlockedCount}/{totalCount} ({progress:F1}%)";
            }
            catch { }
        }
        
        // Update description panel with selected achievement details
        private static void UpdateDescription()
        {
            try
            {
                // The key array is rebuilt from the dictionary on each call. _selectedIndex must
                // follow the same key order that CreateAchievementCards used.
                if (_descriptionText == null) return;
                
                var achievements = _achievementsField?.GetValue(null) 
                    as Dictionary<string, Dictionary<string, string>>;
                if (achievements == null) return;
                
                string[] names = achievements.Keys.ToArray();
                if (_selectedIndex >= 0 && _selectedIndex < names.Length)
                {
                    string name = names[_selectedIndex];
                    var achievement = achievements[name];
                    
                    // An entry without a "description" key leaves the previous text in place,
                    // which may describe an earlier selection.
                    if (achievement.ContainsKey("description"))
                    {
                        _descriptionText.text = achievement["description"];
                        _descriptionText.fontStyle = FontStyles.Normal;
                        _descriptionText.color = Color.white;
                    }
                }
            }
            catch { }
        }
        
        // Detect mouse clicks on cards
        private static void DetectMouseClick(IList achievementsText)
        {
            if (_contentArea == null) return;
            
            var mouse = Mouse.current;
            if (mouse == null) return;
            
            // The previous button state is stored before the early return, so press edges stay
            // correct even on frames without a click.
            bool isLeftPressed = mouse.leftButton.isPressed;
            bool justClicked = isLeftPressed && !_wasMouseLeftPressed;
            _wasMouseLeftPressed = isLeftPressed;
            
            if (!justClicked) return;
            
            // Get mouse position
            Vector2 mouseScreenPos = mouse.position.ReadValue();
            
            // Check each card for click
            for (int i = 0; i < achievementsText.Count; i++)
            {
                // Cards never overlap (70 tall on a 78 step), so at most one contains the point.
                // The first match in index order is taken.
                var card = _contentArea.transform.Find($"Card_{i}");
                if (card == null) continue;
                
                var rect = card.GetComponent<RectTransform>();
                if (rect == null) continue;
                
                // Convert mouse position to local space
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                
                // Get the camera for proper screen conversion
                Camera cam = null;
                var canvasField = AccessTools.Field(_nachoType, "AchievementsCanvas");
                Canvas canvas = canvasField?.GetValue(null) as Canvas;
                // For a ScreenSpaceOverlay canvas, world corners are already screen pixels. Other
                // render modes project them through the canvas camera, or Camera.main when none is
                // set.
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    cam = canvas.worldCamera ?? Camera.main;
                }
                
                Vector2 min, max;
                if (cam != null)
                {
                    min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                    max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                }
                else
                {
                    // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right.
                    // Indices 0 and 2 are therefore the minimum and maximum corners.
                    min = corners[0];
                    max = corners[2];
                }
                
                // Check if click is within card bounds
                if (mouseScreenPos.x >= min.x && mouseScreenPos.x <= max.x &&
                    mouseScreenPos.y >= min.y && mouseScreenPos.y <= max.y)
                {
                    // A click selects the card and switches to mouse mode, but does not scroll.
                    // The description updates at once.
                    _selectedIndex = i;
                    _isControllerMode = false;
                    UpdateDescription();
                    return;
                }
            }
        }
        
        // Handle mouse wheel scrolling
        private static void HandleMouseScroll(IList achievementsText)
        {
            if (_contentArea == null) return;
            
            var mouse = Mouse.current;
            if (mouse == null) return;
            
            float scrollDelta = mouse.scroll.y.ReadValue();
            // Readings under 1 in magnitude are ignored. A reading of 120 would scroll by 120 ×
            // 0.5 = 60 units.
            if (Mathf.Abs(scrollDelta) < 1f) return;
            
            // Scroll speed
            float scrollSpeed = 0.5f;
            float scrollAmount = scrollDelta * scrollSpeed;
            
            // Calculate max scroll based on content height
            float cardHeight = 70f;
            float cardSpacing = 8f;
            // Content height uses the list count. For 32 entries: 32 × 78 = 2496, minus 500
            // visible gives a maxScroll of 1996.
            float totalContentHeight = achievementsText.Count * (cardHeight + cardSpacing);
            float visibleHeight = 500f; // ContentArea height
            float maxScroll = Mathf.Max(0f, totalContentHeight - visibleHeight);
            
            // Get first card to check current scroll position
            var firstCard = _contentArea.transform.Find("Card_0");
            if (firstCard == null) return;
            
            var firstCardRect = firstCard.GetComponent<RectTransform>();
            if (firstCardRect == null) return;
            
            // Get current scroll (camera moving up = content moving down)
            float currentScroll = firstCardRect.anchoredPosition.y - 220f; // 220 is startY
            
            // Calculate new scroll position with limits
            // Camera moves up (positive scroll now), content should move down
            float targetScroll = Mathf.Clamp(
                currentScroll - scrollAmount, 
                0f, 
                maxScroll
            );
            
            // Calculate actual scroll delta needed
            float actualDelta = targetScroll - currentScroll;
            
            // Apply scroll
            ScrollAllCards(actualDelta);
        }
        
        // Handle scrollbar click and drag
        private static void HandleScrollbarClick(IList achievementsText)
        {
            if (_scrollbarBg == null || _contentArea == null) return;
            
            var mouse = Mouse.current;
            if (mouse == null) return;
            
            bool isLeftPressed = mouse.leftButton.isPressed;
            Vector2 mousePos = mouse.position.ReadValue();
            
            // Get scrollbar bounds
            var scrollbarRect = _scrollbarBg.GetComponent<RectTransform>();
            if (scrollbarRect == null) return;
            
            Vector3[] corners = new Vector3[4];
            scrollbarRect.GetWorldCorners(corners);
            
            // The track's world corners are compared directly with the screen-space mouse
            // position, with no camera projection.
            Vector2 min = corners[0];
            Vector2 max = corners[2];
            
            // Check if mouse is over scrollbar
            bool inScrollbar = mousePos.x >= min.x && mousePos.x <= max.x &&
                              mousePos.y >= min.y && mousePos.y <= max.y;
            
            // Start dragging on click in the scrollbar
            if (isLeftPressed && inScrollbar && !_isDraggingScrollbar)
            {
                _isDraggingScrollbar = true;
            }
            
            // Release dragging when mouse is released
            if (!isLeftPressed)
            {
                // Releasing the button always ends the drag, wherever the pointer is.
                _isDraggingScrollbar = false;
            }
            
            // Continue dragging
            if (_isDraggingScrollbar && isLeftPressed)
            {
                // Calculate position as percentage
                float dragY = Mathf.Clamp(mousePos.y, min.y, max.y);
                // The top of the track maps to 0 (start of list) and the bottom to 1. A pointer
                // 120 above the bottom of a 480-tall track gives 1 − 0.25 = 0.75, so 0.75 × 1996 ≈
                // 1497 for 32 entries.
                float dragPercent = 1f - ((dragY - min.y) / (max.y - min.y));
                
                // Calculate target scroll
                float cardHeight = 70f;
                float cardSpacing = 8f;
                float totalHeight = achievementsText.Count * (cardHeight + cardSpacing);
                float visibleHeight = 500f;
                float maxScroll = Mathf.Max(0f, totalHeight - visibleHeight);
                
                float targetScroll = dragPercent * maxScroll;
                
                // Get current scroll and apply difference
                var firstCard = _contentArea.transform.Find("Card_0");
                if (firstCard == null) return;
                
                var firstCardRect = firstCard.GetComponent<RectTransform>();
                float currentScroll = firstCardRect.anchoredPosition.y - 220f;
                float delta = targetScroll - currentScroll;
                
                // The cards are moved by the difference, so repeated frames at the same pointer
                // position apply a delta of zero.
                ScrollAllCards(delta);
            }
        }
        
        // Update card highlight and scrollbar based on selection
        private static void UpdateUI(IList achievementsText)
        {
            // Handle mouse scroll first (before other updates)
            HandleMouseScroll(achievementsText);
            
            // Handle scrollbar click/drag
            HandleScrollbarClick(achievementsText);
            
            // Handle mouse clicks on cards
            DetectMouseClick(achievementsText);
            
            // Update selection highlight position
            if (_selectionHighlight != null && _contentArea != null && 
                _selectedIndex >= 0 && _selectedIndex < achievementsText.Count)
            {
                // Show highlight
                _selectionHighlight.SetActive(true);
                
                // Find the selected card in content area
                var selectedCard = _contentArea.transform.Find($"Card_{_selectedIndex}");
                // If the selected card does not exist, the highlight keeps its last position.
                if (selectedCard != null)
                {
                    var cardRect = selectedCard.GetComponent<RectTransform>();
                    var highlightRect = _selectionHighlight.GetComponent<RectTransform>();
                    
                    if (cardRect != null && highlightRect != null)
                    {
                        // Match the card position directly (cards already scrolled by move up/down)
                        highlightRect.anchoredPosition = cardRect.anchoredPosition;
                    }
                }
                
                // Update highlight color for controller/mouse mode
                var highlightImage = _selectionHighlight.GetComponent<Image>();
                if (highlightImage != null)
                {
                    // The colour is overwritten every frame, so HIGHLIGHT_COLOR only shows before
                    // the first update. Controller mode uses alpha 0.35 and mouse mode 0.15.
                    highlightImage.color = _isControllerMode ? 
                        new Color(1f, 0.8f, 0.2f, 0.35f) : // Brighter for controller
                        new Color(1f, 0.8f, 0.2f, 0.15f);  // Subtle for mouse
                }
            }

            
            // Update scrollbar
            UpdateScrollbar(achievementsText);
        }
        
        // Update scrollbar handle position and size
        private static void UpdateScrollbar(IList achievementsText)
        {
            // An empty list returns early, which leaves the handle in whatever state it already
            // had.
            if (_scrollbarHandle == null || _contentArea == null || achievementsText.Count == 0) return;
            
            try
            {
                int visibleCount = achievementsText.Count;
                float cardHeight = 70f;
                float cardSpacing = 8f;
                float totalHeight = visibleCount * (cardHeight + cardSpacing);
                float visibleHeight = 500f; // Height of ContentArea
                
                // Calculate max scroll amount (how much content extends beyond view)
                float maxScroll = Mathf.Max(0f, totalHeight - visibleHeight);
                
                // If no scrolling needed, hide scrollbar
                if (maxScroll <= 0f)
                {
                    _scrollbarHandle.SetActive(false);
                    return;
                }
                
                _scrollbarHandle.SetActive(true);
                
                // Get the first visible card to calculate actual scroll position
                var firstCard = _contentArea.transform.Find("Card_0");
                if (firstCard == null) return;
                
                var firstCardRect = firstCard.GetComponent<RectTransform>();
                float startY = 220f; // The original StartY for cards
                float currentY = firstCardRect.anchoredPosition.y;
                
                // Calculate how much we've scrolled (0 = top, max = bottom)
                float scrolled = currentY - startY;
                // Clamp01 pins the handle to the ends when selection scrolling has pushed the
                // cards past the 0 to maxScroll range.
                float scrollPercent = Mathf.Clamp01(scrolled / maxScroll);
                
                var handleRect = _scrollbarHandle.GetComponent<RectTransform>();
                
                float scrollbarHeight = visibleHeight - 40f; // Usable height with padding
                float scrollbarMinHeight = 40f;
                // The track is 460 usable units. For 32 entries: 460 × 500 / 2496 ≈ 92.1, which is
                // above the 40 minimum and so becomes the handle height.
                float scrollbarHandleHeight = Mathf.Max(scrollbarMinHeight, scrollbarHeight * (visibleHeight / totalHeight));
                
                // Set handle size
                handleRect.sizeDelta = new Vector2(8, scrollbarHandleHeight);
                
                // Calculate handle position (top of the free track, moving down as scroll increases)
                float handleTop = (scrollbarHeight - scrollbarHandleHeight) / 2;
                
                // Position handle based on scroll percent
                float handleY = handleTop - (scrollPercent * (scrollbarHeight - scrollbarHandleHeight));
                handleRect.anchoredPosition = new Vector2(0, handleY);
            }
            catch { }
        }

        // Clean up UI when menu closes
        private static void CleanupUI()
        {
            if (_uiContainer != null)
            {
                // Destroying the root also destroys every child. Nulling the fields right away
                // matters because Unity's Destroy only finishes at the end of the frame.
                UnityEngine.Object.Destroy(_uiContainer);
                _uiContainer = null;
                _backgroundPanel = null;
                _contentArea = null;
                _titleBar = null;
                _progressBar = null;
                _scrollbarBg = null;
                _scrollbarHandle = null;
                _selectionHighlight = null;
                _descriptionPanel = null;
                _descriptionText = null;
                _titleText = null;
                _progressText = null;
            }
            // The selection, mode and keyboard edge flags are reset here. The gamepad and mouse
            // flags keep their last values.
            _selectedIndex = 0;
            _isControllerMode = false;
            _wasUpArrowPressed = false;
            _wasDownArrowPressed = false;
            _wasEscapePressed = false;
        }

        // Close the achievements menu properly
        private static void CloseAchievementsMenu(IList achievementsText)
        {
            try
            {
                // Cleanup UI first
                CleanupUI();
                
                // Clear any TextMeshPro description
                ClearMouseDescription();
                
                // Destroy achievement GameObjects
                foreach (var item in achievementsText)
                {
                    var go = item as GameObject;
                    if (go != null)
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
                // Clearing the shared static list makes the next PostQuickMenuUpdate see Count 0,
                // which keeps the custom UI from being rebuilt.
                achievementsText.Clear();
                
                // Re-enable main buttons panel
                if (_gnmInstanceProp != null && _localPlayerField != null)
                {
                    var gnmInstance = _gnmInstanceProp.GetValue(null);
                    if (gnmInstance != null)
                    {
                        var localPlayer = _localPlayerField.GetValue(gnmInstance);
                        if (localPlayer != null)
                        {
                            // Get quickMenuManager via reflection
                            if (_quickMenuField == null)
                                _quickMenuField = AccessTools.Field(localPlayer.GetType(), "quickMenuManager");
                            
                            var quickMenuManager = _quickMenuField?.GetValue(localPlayer);
                            if (quickMenuManager != null)
                            {
                                if (_mainButtonsField == null)
                                    _mainButtonsField = AccessTools.Field(quickMenuManager.GetType(), "mainButtonsPanel");
                                
                                var mainButtonsPanel = _mainButtonsField?.GetValue(quickMenuManager) as GameObject;
                                mainButtonsPanel?.SetActive(true);
                            }
                        }
                    }
                }
                
                GlobalSavePlugin.Logger.LogInfo("Closed achievements menu.");
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"Failed to close achievements menu: {ex}");
            }
        }

        /// <summary>
        /// These reflection handles are filled by InitializeCache. _quickMenuField and
        /// _mainButtonsField are filled lazily on the first close.
        /// </summary>
        private static FieldInfo _achievementsTextField;
        private static FieldInfo _achievementsField;
        private static FieldInfo _tmpField;
        private static FieldInfo _prevTextField;
        private static FieldInfo _quickMenuField;
        private static FieldInfo _mainButtonsField;
        private static PropertyInfo _gnmInstanceProp;
        private static FieldInfo _localPlayerField;
        private static Type _nachoType;
        private static Type _gameNetworkManagerType;
        /// <summary>
        /// This index is shared by the original list, the Card_{i} names and the dictionary key
        /// order. It is reset to 0 on build and on cleanup.
        /// </summary>
        private static int _selectedIndex = 0;
        /// <summary>
        /// While this is non-null, PostQuickMenuUpdate treats the UI as built and does not recreate
        /// it.
        /// </summary>
        private static GameObject _uiContainer = null;
        private static GameObject _backgroundPanel = null;
        private static GameObject _contentArea = null;
        private static GameObject _titleBar = null;
        private static GameObject _progressBar = null;
        private static GameObject _scrollbarBg = null;
        private static GameObject _scrollbarHandle = null;
        private static GameObject _selectionHighlight = null;
        private static GameObject _descriptionPanel = null;
        private static TextMeshProUGUI _descriptionText = null;
        private static TextMeshProUGUI _titleText = null;
        private static TextMeshProUGUI _progressText = null;
        private static bool _cacheInitialized = false;
        
        // Color scheme - game theme (yellow/gold + red)
        private static readonly Color PANEL_BG_COLOR = new Color(0.08f, 0.08f, 0.12f, 0.95f);
        private static readonly Color TITLE_BAR_COLOR = new Color(0.15f, 0.12f, 0.08f, 1f);
        /// <summary>
        /// The accent colour is shared by the title, the progress fill, the scrollbar handle and
        /// the icon of completed entries.
        /// </summary>
        private static readonly Color ACCENT_COLOR = new Color(1f, 0.8f, 0.2f, 1f); // Game yellow/gold
        private static readonly Color COMPLETED_COLOR = new Color(0.3f, 0.9f, 0.3f, 1f);
        private static readonly Color LOCKED_COLOR = new Color(0.5f, 0.5f, 0.5f, 1f);
        private static readonly Color HIGHLIGHT_COLOR = new Color(1f, 0.8f, 0.2f, 0.25f); // Yellow highlight
        
        // Badge images storage (keyed by achievement index 1-32 for P1-P32)
        private static Dictionary<int, Sprite> _badgeSprites = new Dictionary<int, Sprite>();
        private static Sprite _unlockedOverlay = null;
        private static Sprite _lockedOverlay = null;
        /// <summary>
        /// One-shot guard for LoadBadgeImages. It is never reset here, so a failed load stays
        /// failed for the session.
        /// </summary>
        private static bool _badgesLoaded = false;
        /// <summary>
        /// This is set only on the PNG fallback path, where it names the folder that
        /// LoadFromPngFolder reads.
        /// </summary>
        private static string _badgesPath = null;
        
        // AssetBundle support
        private static AssetBundle _badgeBundle = null;
    }
}
