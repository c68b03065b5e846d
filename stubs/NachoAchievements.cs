// Stand-in for the achievements mod that the plugin extends (type NachoAchievements.NachoAchievements):
// a small working replacement with only the members that the plugin reads, writes, patches or
// calls. Achievements come from <DataFolder>/achievements.json, else from default_achievements.json
// beside this assembly.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

namespace NachoAchievements
{
    public static class NachoAchievements
    {
        public static Dictionary<string, Dictionary<string, string>> Achievements = new();
        public static Canvas AchievementsCanvas;
        public static TMP_FontAsset AchievementsFont;
        public static List<GameObject> AchievementsText = new();
        public static TextMeshProUGUI TMP;
        public static string prevText;
        public static GameObject achievementGetText, achievementGetTextSubtitle;
        public static float destroyTimer;

        static string DataFile => Path.Combine(Util.Paths.DataFolder, "achievements.json");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateAchievements()
        {
            string file = File.Exists(DataFile) ? DataFile
                : Path.Combine(Path.GetDirectoryName(typeof(NachoAchievements).Assembly.Location), "default_achievements.json");
            Achievements = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteAchievements()
        {
            Directory.CreateDirectory(Util.Paths.DataFolder);
            File.WriteAllText(DataFile, JsonConvert.SerializeObject(Achievements, Formatting.Indented));
        }

        public static void CreateAchievementsCanvas()
        {
            if (AchievementsCanvas != null) return;
            AchievementsCanvas = new GameObject("AchievementsCanvas").AddComponent<Canvas>();
            AchievementsCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            AchievementsFont = new TMP_FontAsset { name = "AchievementsFont" };
        }

        // The mod's own plain popup, which the plugin's prefix replaces.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateAchievementGetText(string text)
        {
            CreateAchievementsCanvas();
            achievementGetText = CreateText("achievementGetText", "Achievement unlocked", AchievementsCanvas.transform);
            achievementGetTextSubtitle = CreateText("achievementGetTextSubtitle", text, AchievementsCanvas.transform);
            destroyTimer = 0f;
        }

        // The mod's own list, as its quick-menu button opens it.
        public static void CreateAchievementCards()
        {
            CreateAchievementsCanvas();
            var list = new GameObject("AchievementsText");
            list.transform.SetParent(AchievementsCanvas.transform, false);
            foreach (var achievement in Achievements)
                AchievementsText.Add(CreateText(achievement.Key, achievement.Value["name"], list.transform));
            GameNetworkManager.Instance.localPlayerController.quickMenuManager.mainButtonsPanel.SetActive(false);
        }

        static GameObject CreateText(string name, string text, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<TextMeshProUGUI>().text = text;
            return go;
        }
    }
}

namespace NachoAchievements.Util
{
    public static class Paths
    {
        public static string DataFolder =>
            Path.Combine(Path.GetDirectoryName(Application.dataPath), "BepInEx", "config", "NachosAchievements");
    }
}
