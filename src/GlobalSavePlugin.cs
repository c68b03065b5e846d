/*
 * Keeps a copy of the NachoAchievements progress in the game's Easy Save 3 file under a key tied
 * to the player's Steam ID. Awake finds the achievements dictionary and the needed ES3 methods by
 * reflection, stores them in static fields, and patches the achievement, menu, player-connect and
 * popup methods with Harmony. Loading waits for a Steam ID: the CreateAchievements postfix loads
 * only once an ID is cached, and otherwise the player-connect postfix caches the ID, runs the
 * version check once, and then loads. Every WriteAchievements call is followed by a save of the
 * whole dictionary under the same key.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine.InputSystem;

namespace NachoAchievementsGlobalSave
{
    /// <summary>
    /// BepInEx plugin entry point; the hard dependency makes BepInEx load NachoAchievements first,
    /// so the reflection lookups in Awake can find its types.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("NachoAchievements", BepInDependency.DependencyFlags.HardDependency)]
    public class GlobalSavePlugin : BaseUnityPlugin
    {
        public const string GUID = "NachoAchievementsGlobalSave";
        public const string NAME = "Nacho Achievements Global Save";
        public const string VERSION = "2.3.0";
        /// <summary>
        /// Compared against the value stored under VersionKey; any difference, including no stored
        /// value at all, triggers the reset in CheckVersionAndReset.
        /// </summary>
        private const string RESET_VERSION = "2.0.3"; // 当该版本号与存档不一致时，自动重置所有成就数据
        private const string VersionKey = "NachoGlobalSave_Version";

        /// <summary>
        /// Assigned in Awake and used by the static patch classes, so nothing may log through it
        /// before Awake has run.
        /// </summary>
        internal static ManualLogSource Logger;
        private static Harmony _harmony;

        // Cache fields and methods
        internal static FieldInfo AchievementsField;
        /// <summary>
        /// The four ES3 handles stay null when no matching overload is found; every caller checks
        /// for null before invoking them.
        /// </summary>
        internal static MethodInfo ES3SaveMethod;
        internal static MethodInfo ES3LoadMethod;
        internal static MethodInfo ES3KeyExistsMethod;
        internal static MethodInfo ES3DeleteKeyMethod;

        // Cache Steam Id
        internal static ulong CachedSteamId = 0;
        /// <summary>
        /// Set after the first version check and load, so both run at most once per game session
        /// even though player connect can fire again.
        /// </summary>
        internal static bool IsInitialized = false;

        /// <summary>
        /// Must match the name in SavePatches, or saves and loads would use different ES3 files.
        /// </summary>
        private const string SaveFileName = "LCGeneralSaveData";

        private void Awake()
        {
            Logger = base.Logger;
            _harmony = new Harmony(GUID);

            Logger.LogInfo($"Initializing Global Save Add-on v{VERSION} (Steam ID Mode)...");

            // 1. Find the NachoAchievements assembly to reflect its internal fields
            Type nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");

            // Without this type there is no dictionary to mirror, so no patches are applied.
            if (nachoType == null)
            {
                Logger.LogError("Could not find NachoAchievements. Is the mod installed?");
                return;
            }

            // Read with GetValue(null) everywhere, so the field is expected to be static.
            AchievementsField = AccessTools.Field(nachoType, "Achievements");

            // 2. Find ES3 (Easy Save 3) methods
            Type ES3Type = AccessTools.TypeByName("ES3");
            if (ES3Type != null)
            {
                var methods = AccessTools.GetDeclaredMethods(ES3Type);
                // When several overloads match a filter, the last one met in the loop is kept.
                foreach (var m in methods)
                {
                    var pms = m.GetParameters();

                    // es3函数注册
                    if (m.Name == "Save" && m.IsGenericMethod && pms.Length == 3)
                    {
                        // Selects the three-parameter Save<T> whose last parameter is a string;
                        // callers pass (key, value, file name).
                        if (pms[2].ParameterType == typeof(string))
                        {
                            ES3SaveMethod = m;
                        }
                    }
                    if (m.Name == "Load" && m.IsGenericMethod && pms.Length == 3)
                    {
                        // Selects Load<T>(key, file name, default) by requiring a string second
                        // parameter and a generic third one, which is the default returned when
                        // the key is absent.
                        if (pms[1].ParameterType == typeof(string) && pms[2].ParameterType.IsGenericParameter)
                        {
                            ES3LoadMethod = m;
                        }
                    }
                    // KeyExists and DeleteKey are both taken in their (key, file name) form.
                    if (m.Name == "KeyExists" && !m.IsGenericMethod && pms.Length == 2)
                    {
                        if (pms[0].ParameterType == typeof(string) && pms[1].ParameterType == typeof(string))
                        {
                            ES3KeyExistsMethod = m;
                        }
                    }
                    if (m.Name == "DeleteKey" && !m.IsGenericMethod && pms.Length == 2)
                    {
                        if (pms[0].ParameterType == typeof(string) && pms[1].ParameterType == typeof(string))
                        {
                            ES3DeleteKeyMethod = m;
                        }
                    }
                }
            }
            else
            {
                Logger.LogError("Could not find ES3. Is Lethal Company loaded correctly?");
                // Returning here also skips every Harmony patch below.
                return;
            }

            // 3. Manually Patch NachoAchievements methods
            Logger.LogInfo("Applying patches manually...");
            
            var createAchMethod = AccessTools.Method(nachoType, "CreateAchievements");
            var writeAchMethod = AccessTools.Method(nachoType, "WriteAchievements");

            var postCreateAchMethod = AccessTools.Method(typeof(SavePatches), "PostCreateAchievements");
            var postWriteAchMethod = AccessTools.Method(typeof(SavePatches), "PostWriteAchievements");

            if (createAchMethod != null && postCreateAchMethod != null)
            {
                // Postfix, so the loaded progress overwrites whatever CreateAchievements has just
                // built.
                _harmony.Patch(createAchMethod, postfix: new HarmonyMethod(postCreateAchMethod));
                Logger.LogInfo("Hooked CreateAchievements successfully.");
            }
            else Logger.LogError("Failed to hook CreateAchievements.");

            if (writeAchMethod != null && postWriteAchMethod != null)
            {
                // After each write of the mod's own file, the postfix mirrors the same dictionary
                // into ES3.
                _harmony.Patch(writeAchMethod, postfix: new HarmonyMethod(postWriteAchMethod));
                Logger.LogInfo("Hooked WriteAchievements successfully.");
            }

            // 4. Hook QuickMenuManager.Update to trigger selection grid re-draw when controller is moved
            Type quickMenuManagerType = AccessTools.TypeByName("QuickMenuManager");
            if (quickMenuManagerType != null)
            {
                var updateMethod = AccessTools.Method(quickMenuManagerType, "Update");
                if (updateMethod != null)
                {
                    var postUpdateMethod = AccessTools.Method(typeof(MenuPatches), "PostQuickMenuUpdate");
                    _harmony.Patch(updateMethod, postfix: new HarmonyMethod(postUpdateMethod));
                    Logger.LogInfo("Hooked QuickMenuManager.Update for controller support.");
                }
            }

            // 5. Hook PlayerControllerB.ConnectClientToPlayerObject to get Steam ID
            Type playerControllerType = AccessTools.TypeByName("GameNetcodeStuff.PlayerControllerB");
            if (playerControllerType != null)
            {
                var connectMethod = AccessTools.Method(playerControllerType, "ConnectClientToPlayerObject");
                if (connectMethod != null)
                {
                    var postConnectMethod = AccessTools.Method(typeof(SavePatches), "PostPlayerConnect");
                    // Hooked because the Steam ID is needed for the save key and is only read from
                    // the player object here.
                    _harmony.Patch(connectMethod, postfix: new HarmonyMethod(postConnectMethod));
                    Logger.LogInfo("Hooked PlayerControllerB.ConnectClientToPlayerObject for Steam ID caching.");
                }
            }

            // 6. Patch CreateAchievementGetText for enhanced popup UI
            var getTextMethod = AccessTools.Method(nachoType, "CreateAchievementGetText");
            if (getTextMethod != null)
            {
                var customPopupMethod = AccessTools.Method(typeof(AchievementPopupPatches), "CreateEnhancedAchievementPopup");
                _harmony.Patch(getTextMethod, prefix: new HarmonyMethod(customPopupMethod));
                Logger.LogInfo("Hooked CreateAchievementGetText for enhanced popup UI.");
            }
            
            Logger.LogInfo("Global Save loaded successfully.");
        }

        // F9 opens and closes the debug menu
        private void Update()
        {
            // Keyboard.current is null when no keyboard is present, so it is checked before the
            // key is read.
            if (Keyboard.current != null && Keyboard.current.f9Key.wasPressedThisFrame)
                DebugMenu.ToggleDebugMenu();
        }

        // Generate save key based on Steam ID
        internal static string GetSaveKey()
        {
            // With a cached ID of 12345 the key is "NachoAchievements_Player_12345"; before an ID
            // is cached, every save and load goes to the shared fallback key.
            if (CachedSteamId != 0)
            {
                return $"NachoAchievements_Player_{CachedSteamId}";
            }
            return "NachoAchievements_GlobalData"; // fallback
        }

        // Check version and perform one-time reset if version mismatch
        internal static void CheckVersionAndReset()
        {
            try
            {
                // Without Load and Save neither the marker can be read nor the new one stored, so
                // the check does nothing.
                if (ES3LoadMethod == null || ES3SaveMethod == null)
                    return;

                // Load saved version
                var loadStringMethod = ES3LoadMethod.MakeGenericMethod(typeof(string));
                // Passing "" as the default means a file without a marker gives "", which never
                // equals RESET_VERSION and so forces the reset.
                string savedVersion = loadStringMethod.Invoke(null, new object[] { VersionKey, SaveFileName, "" }) as string;

                if (savedVersion != RESET_VERSION)
                {
                    Logger.LogWarning($"Version mismatch detected. Saved: '{savedVersion}', Current: '{RESET_VERSION}'");
                    Logger.LogWarning("Performing one-time achievement data reset for data integrity...");

                    // Delete old global data key
                    string globalDataKey = "NachoAchievements_GlobalData";
                    // The shared fallback key is always cleared during a reset, whichever player
                    // is connected.
                    if (ES3KeyExistsMethod != null)
                    {
                        bool hasGlobalData = (bool)ES3KeyExistsMethod.Invoke(null, new object[] { globalDataKey, SaveFileName });
                        if (hasGlobalData && ES3DeleteKeyMethod != null)
                        {
                            ES3DeleteKeyMethod.Invoke(null, new object[] { globalDataKey, SaveFileName });
                            Logger.LogInfo($"Deleted old global data key: {globalDataKey}");
                        }
                    }

                    // Delete the current player's key
                    string playerDataKey = GetSaveKey();
                    // When no Steam ID is cached GetSaveKey returns the fallback key, which was
                    // already handled above, so it is skipped.
                    if (ES3KeyExistsMethod != null && playerDataKey != globalDataKey)
                    {
                        bool hasPlayerData = (bool)ES3KeyExistsMethod.Invoke(null, new object[] { playerDataKey, SaveFileName });
                        if (hasPlayerData && ES3DeleteKeyMethod != null)
                        {
                            ES3DeleteKeyMethod.Invoke(null, new object[] { playerDataKey, SaveFileName });
                            Logger.LogInfo($"Deleted player data key: {playerDataKey}");
                        }
                    }

                    // Reset achievements in memory
                    ResetAchievementsInMemory();

                    // Save new version
                    var saveStringMethod = ES3SaveMethod.MakeGenericMethod(typeof(string));
                    // Stored only after the reset steps; if one of them throws, the catch skips
                    // this line and the reset runs again at the next session.
                    saveStringMethod.Invoke(null, new object[] { VersionKey, RESET_VERSION, SaveFileName });
                    Logger.LogInfo($"Saved new version marker: {RESET_VERSION}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Version check failed: {ex}");
            }
        }

        // Reset all achievements in memory
        internal static void ResetAchievementsInMemory()
        {
            try
            {
                // Every step below depends on the achievement dictionary, so nothing happens
                // without it.
                if (AchievementsField == null)
                    return;

                var achievementsObj = AchievementsField.GetValue(null);
                var achievements = achievementsObj as Dictionary<string, Dictionary<string, string>>;

                // An empty dictionary also skips the folder deletion and rewrite below.
                if (achievements == null || achievements.Count == 0)
                    return;

                int resetCount = 0;
                int keysDeleted = 0;

                // Each achievement may also have its own ES3 entry keyed by its name in the same
                // file, and that entry is removed here.
                foreach (var kvp in achievements)
                {
                    string achName = kvp.Key;

                    // Delete the independent ES3 key for this achievement
                    if (ES3KeyExistsMethod != null && ES3DeleteKeyMethod != null)
                    {
                        try
                        {
                            // A failure for one name is swallowed so the remaining achievements
                            // are still reset.
                            bool keyExists = (bool)ES3KeyExistsMethod.Invoke(null, new object[] { achName, SaveFileName });
                            if (keyExists)
                            {
                                ES3DeleteKeyMethod.Invoke(null, new object[] { achName, SaveFileName });
                                keysDeleted++;
                            }
                        }
                        catch
                        {
                            // ignore individual delete errors
                        }
                    }

                    // Clear progress and completion flags in memory
                    if (kvp.Value.ContainsKey("progress"))
                    {
                        // Only fields already present are changed; an entry without "progress" or
                        // "completed" gets no new field.
                        kvp.Value["progress"] = "0";
                    }
                    if (kvp.Value.ContainsKey("completed"))
                    {
                        kvp.Value["completed"] = "False";
                    }
                    resetCount++;
                }

                Logger.LogInfo($"Reset {resetCount} achievements in memory. Deleted {keysDeleted} ES3 keys.");

                // Delete the physical NachosAchievements folder
                try
                {
                    string nachoDataFolder = null;

                    // Method 1: Try to get from NachoAchievements.Util.Paths.DataFolder property (most reliable)
                    Type pathsType = AccessTools.TypeByName("NachoAchievements.Util.Paths");
                    if (pathsType != null)
                    {
                        // The folder path is read from the dependency's own property first, so
                        // both mods agree on the location.
                        var dataFolderProp = AccessTools.Property(pathsType, "DataFolder");
                        if (dataFolderProp != null)
                        {
                            nachoDataFolder = dataFolderProp.GetValue(null) as string;
                        }
                    }

                    // Method 2: Fallback - compute expected path manually
                    if (string.IsNullOrEmpty(nachoDataFolder))
                    {
                        // Application.dataPath is the game's data folder; its parent is the game
                        // root, giving <root>/BepInEx/config/NachosAchievements.
                        string gameRoot = System.IO.Path.GetDirectoryName(UnityEngine.Application.dataPath);
                        nachoDataFolder = System.IO.Path.Combine(gameRoot, "BepInEx", "config", "NachosAchievements");
                    }

                    if (!string.IsNullOrEmpty(nachoDataFolder) && System.IO.Directory.Exists(nachoDataFolder))
                    {
                        // Recursive delete removes every file the dependency stored there; the
                        // WriteAchievements call below writes the zeroed state back.
                        System.IO.Directory.Delete(nachoDataFolder, true);
                        Logger.LogInfo($"Deleted NachosAchievements folder: {nachoDataFolder}");
                    }
                    else
                    {
                        Logger.LogInfo("NachosAchievements folder does not exist, skipping deletion.");
                    }
                }
                catch (Exception ex)
                {
                    // A failed deletion is logged as a warning and does not stop the rewrite that
                    // follows.
                    Logger.LogWarning($"Could not delete NachosAchievements folder: {ex.Message}");
                }
                
                // Write back the fresh achievements file
                Type nachoType = AccessTools.TypeByName("NachoAchievements.NachoAchievements");
                if (nachoType != null)
                {
                    var writeMethod = AccessTools.Method(nachoType, "WriteAchievements");
                    // Invoking through reflection still runs the Harmony postfix, so this also
                    // saves the reset data to ES3.
                    writeMethod?.Invoke(null, null);
                    Logger.LogInfo("Wrote fresh achievements to file.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to reset achievements in memory: {ex}");
            }
        }
    }

    public static class SavePatches
    {
        /// <summary>
        /// Has to match GlobalSavePlugin's file name so both read and write the same ES3 file.
        /// </summary>
        private const string SaveFileName = "LCGeneralSaveData";

        // This is called after ConnectClientToPlayerObject, which is late enough to have Steam ID
        public static void PostPlayerConnect(object __instance)
        {
            try
            {
                var playerSteamIdField = AccessTools.Field(__instance.GetType(), "playerSteamId");
                if (playerSteamIdField != null)
                {
                    // The unboxing cast needs the field to hold a ulong; any other type throws and
                    // is logged by the catch.
                    ulong steamId = (ulong)playerSteamIdField.GetValue(__instance);
                    // A zero ID is ignored, so the fallback key stays in use until a real ID
                    // appears.
                    if (steamId != 0)
                    {
                        GlobalSavePlugin.CachedSteamId = steamId;
                        GlobalSavePlugin.Logger.LogInfo($"Cached Steam ID: {steamId}");

                        // After getting Steam ID, check version and load achievements
                        if (!GlobalSavePlugin.IsInitialized)
                        {
                            // The version check runs before loading so a reset clears the stored
                            // data before it could be merged into memory.
                            GlobalSavePlugin.CheckVersionAndReset();
                            GlobalSavePlugin.IsInitialized = true;

                            // Now that we have Steam ID, load achievements
                            LoadAchievementsFromGlobal();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"Failed to cache Steam ID: {ex}");
            }
        }

        /// <summary>
        /// Runs after the dependency builds its achievement list; it loads at once only if the
        /// player's ID is already known.
        /// </summary>
        public static void PostCreateAchievements()
        {
            // Wait until we have Steam ID before loading
            if (GlobalSavePlugin.CachedSteamId == 0)
            {
                GlobalSavePlugin.Logger.LogInfo("Steam ID not yet available, will load achievements after player connects.");
                // The load is deferred to PostPlayerConnect, which calls
                // LoadAchievementsFromGlobal once the ID arrives.
                return;
            }

            LoadAchievementsFromGlobal();
        }

        private static void LoadAchievementsFromGlobal()
        {
            try
            {
                if (GlobalSavePlugin.AchievementsField == null || GlobalSavePlugin.ES3LoadMethod == null)
                    return;

                object achievementsObj = GlobalSavePlugin.AchievementsField.GetValue(null);
                var achievements = achievementsObj as Dictionary<string, Dictionary<string, string>>;
                if (achievements == null) return;

                string saveKey = GlobalSavePlugin.GetSaveKey();

                // Construct generic method for Dictionary<string, Dictionary<string, string>>
                var loadMethod = GlobalSavePlugin.ES3LoadMethod.MakeGenericMethod(achievements.GetType());

                // Pass a blank dictionary of this type as "defaultValue":
                object emptyDictObj = Activator.CreateInstance(achievements.GetType());

                // A missing key returns the empty default, so Count is 0 and the "starting fresh"
                // branch runs.
                var savedData = loadMethod.Invoke(null, new object[] { saveKey, SaveFileName, emptyDictObj })
                                as Dictionary<string, Dictionary<string, string>>;

                // Saved data is merged, not swapped in: only achievements that exist in memory are
                // touched, and only their progress and completed fields. With saved A and B but
                // only A defined, A is updated, B is ignored, and restoredCount is 1.
                if (savedData != null && savedData.Count > 0)
                {
                    int restoredCount = 0;
                    foreach (var kvp in savedData)
                    {
                        if (achievements.ContainsKey(kvp.Key))
                        {
                            // The indexer adds the field if the in-memory entry lacked it; other
                            // in-memory fields stay as they are.
                            if (kvp.Value.ContainsKey("progress")) achievements[kvp.Key]["progress"] = kvp.Value["progress"];
                            if (kvp.Value.ContainsKey("completed")) achievements[kvp.Key]["completed"] = kvp.Value["completed"];
                            restoredCount++;
                        }
                    }
                    GlobalSavePlugin.Logger.LogInfo($"[Steam ID: {GlobalSavePlugin.CachedSteamId}] Restored {restoredCount} achievements from Global Save.");
                }
                else
                {
                    GlobalSavePlugin.Logger.LogInfo($"[Steam ID: {GlobalSavePlugin.CachedSteamId}] No saved achievement data found, starting fresh.");
                }
            }
            catch (Exception ex)
            {
                GlobalSavePlugin.Logger.LogError($"Failed to load achievements: {ex}");
            }
        }

        /// <summary>
        /// Runs after every WriteAchievements, including the one made by a reset, and writes the
        /// whole dictionary under the current save key.
        /// </summary>
        public static void PostWriteAchievements()
        {
            try
            {
                if (GlobalSavePlugin.AchievementsField == null || GlobalSavePlugin.ES3SaveMethod == null)
                    return;

                object achievementsObj = GlobalSavePlugin.AchievementsField.GetValue(null);
                // The key is read on every call, so writes made before the Steam ID is cached go
                // to the shared fallback key.
                if (achievementsObj != null)
                {
                    string saveKey = GlobalSavePlugin.GetSaveKey();

                    // Construct generic method for the actual type of achievementsObj
                    var saveMethod = GlobalSavePlugin.ES3SaveMethod.MakeGenericMethod(achievementsObj.GetType());
                    // Save<T> is built for the runtime type so LoadAchievementsFromGlobal, which
                    // builds Load<T> from the same type, can read it back.
                    saveMethod.Invoke(null, new object[] { saveKey, achievementsObj, SaveFileName });
                    GlobalSavePlugin.Logger.LogInfo($"[Steam ID: {GlobalSavePlugin.CachedSteamId}] Saved achievements to Global Save.");
                }
            }
            catch (Exception ex)
            {
                // A failed ES3 save is only logged; the dependency's own write has already
                // finished before this postfix runs.
                GlobalSavePlugin.Logger.LogError($"Failed to save achievements: {ex}");
            }
        }
    }
}
