/*
 * Checks that loading the plugin in the test process patches the mod and game methods through
 * Harmony.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;
using Mod = NachoAchievements.NachoAchievements;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginLoadTests
{
    [Fact]
    public void LoadingThePluginAppliesItsFiveHooks()
    {
        InProcess.Start();
        MethodBase[] postfixed =
        {
            AccessTools.Method(typeof(Mod), "CreateAchievements"),
            AccessTools.Method(typeof(Mod), "WriteAchievements"),
            AccessTools.Method(typeof(QuickMenuManager), "Update"),
            AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "ConnectClientToPlayerObject"),
        };
        // Each of these four methods must carry exactly one postfix from that Harmony owner.
        foreach (var method in postfixed)
            Assert.Single(Harmony.GetPatchInfo(method).Postfixes, p => p.owner == "NachoAchievementsGlobalSave");
        var prefixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(Mod), "CreateAchievementGetText")).Prefixes;
        // Single also fails if more than one prefix is present.
        Assert.Equal("CreateEnhancedAchievementPopup", prefixes.Single().PatchMethod.Name);
    }
}
