/*
 * Runs the host as a process, opens its debug panel with F9 and presses number keys to run the
 * panel's commands. Assertions check the printed output, the mod's data file and the player's
 * section of the save file. The second run reuses the same folder, so it starts from the first
 * run's saved state.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static HostProcess;

public class DebugMenuTests
{
    // The debug menu takes a key 0.3 s after the last one it ran.
    static string[] Keys(params string[] keys) => keys.SelectMany(key => new[] { $"press {key}", "wait 0.3" }).ToArray();

    /// <summary>
    /// Compares the completed strings exactly, and it is true when there are no achievements.
    /// </summary>
    static bool AllCompleted(JToken achievements, string value) =>
        achievements.Children<JProperty>().All(a => (string)a.Value["completed"] == value);

    [Fact]
    public void F9OpensThePanelAndItsEightCommandsRun()
    {
        var game = NewGameFolder();
        // Writes seven achievements, a1 to a7, none of them completed.
        WriteModData(game, 7);

        var output = Run(game, new[] { "connect 76561198000000001", "press f9Key", "show" }
            .Concat(Keys("digit5Key", "numpad1Key", "digit6Key")).ToArray());

        var panel = Shows(output)[0];
        Assert.Contains("  DebugMenu\n", panel);
        Assert.Contains("Label \"Steam ID: 76561198000000001\"", panel);
        Assert.Contains("Label \"[8] 도전과제 메뉴 열기\"", panel);
        Assert.Contains("  ... 외 2개", output);
        Assert.Contains("Showing popup for: a1", output);
        Assert.Contains("7개 도전과제 완료 처리!", output);
        Assert.True(AllCompleted(ModData(game), "True"));
        // Once connected, completing everything is also written under the player's key in the save
        // file.
        Assert.True(AllCompleted(SaveFile(game)["NachoAchievements_Player_76561198000000001"], "True"));

        // One of these commands resets every achievement, both in the mod's data and in the
        // player's save section, as the assertions below check.
        output = Run(game, new[] { "connect 76561198000000001", "press f9Key" }
            .Concat(Keys("digit2Key", "digit3Key", "digit4Key", "digit7Key", "digit8Key"))
            .Concat(new[] { "show", "press f9Key", "show", "press f9Key", "show" }).ToArray());

        Assert.Contains("팝업 테스트: a", output);
        Assert.Contains("연속 팝업 테스트 (3개):", output);
        Assert.Contains("Achievement queued: a3", output);
        Assert.Contains("로드된 뱃지: 0개", output);
        Assert.True(AllCompleted(ModData(game), "False"));
        Assert.True(AllCompleted(SaveFile(game)["NachoAchievements_Player_76561198000000001"], "False"));
        var shows = Shows(output);
        // After the [8] command the panel is gone and the achievements menu shows, and each F9
        // press then toggles the panel.
        Assert.DoesNotContain("  DebugMenu\n", shows[0]);
        Assert.Contains("  EnhancedAchievementsUI\n", shows[0]);
        Assert.Contains("  DebugMenu\n", shows[1]);
        Assert.DoesNotContain("  DebugMenu\n", shows[2]);
    }

    [Fact]
    public void TheQueuedPopupTestNeedsThreeAchievements()
    {
        var game = NewGameFolder();
        WriteModData(game, 2);

        // Runs with no wait, because the F9 press only opens the panel.
        var output = Run(game, "press f9Key", "press digit3Key");

        // With only a1 and a2 defined, the queued test refuses to run and shows no popup.
        Assert.Contains("도전과제가 3개 미만!", output);
        Assert.DoesNotContain("Showing popup", output);
    }
}
