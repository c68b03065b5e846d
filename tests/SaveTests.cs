/*
 * Checks the save file as the host process writes it. Progress is stored under a global key before
 * a connect and under the player's key after one. Connecting merges saved state into the mod's
 * data, and an old marker resets everything once.
 */
using System.Linq;
using Xunit;
using static HostProcess;

public class SaveTests
{
    [Fact]
    public void EveryWriteSavesUnderTheGlobalKeyBeforeAConnectAndUnderThePlayersKeyAfter()
    {
        var game = NewGameFolder();
        // Without a connect, the write goes to the global key.
        Run(game, "unlock first_steps");
        Assert.Equal("True", (string)SaveFile(game)["NachoAchievements_GlobalData"]["first_steps"]["completed"]);

        Run(game, "connect 42", "unlock survivor");
        Assert.Equal("True", (string)SaveFile(game)["NachoAchievements_Player_42"]["survivor"]["completed"]);
    }

    [Fact]
    public void ConnectMergesOnlyTheSavedProgressAndCompletedOfKnownAchievements()
    {
        var game = NewGameFolder();
        // The marker matches the current one, so no reset happens.
        WriteSaveFile(game, new
        {
            NachoGlobalSave_Version = "2.0.3",
            NachoAchievements_Player_7 = new
            {
                first_steps = new { name = "Renamed", progress = "1", completed = "True" },
                no_longer_defined = new { progress = "3", completed = "True" },
            },
        });

        var output = Run(game, "connect 7", "unlock quota_met");

        // Connecting with this ID reports that the Steam ID is not yet available.
        Assert.Contains("Steam ID not yet available", output);
        // Only first_steps is still defined, so one achievement is restored.
        Assert.Contains("Restored 1 achievements", output);
        Assert.DoesNotContain("Version mismatch", output);
        var merged = ModData(game);
        // Progress and completion come from the save, but the name keeps the mod's value.
        Assert.Equal(new[] { "1", "True", "First Steps" },
            new[] { "progress", "completed", "name" }.Select(field => (string)merged["first_steps"][field]));
        // Saved achievements the mod no longer defines are dropped.
        Assert.Null(merged["no_longer_defined"]);

        // An ID with no saved section starts fresh.
        Assert.Contains("No saved achievement data found, starting fresh.", Run(game, "connect 8"));
    }

    [Fact]
    public void AMarkerMismatchResetsEverythingOnceAndSavesTheMarker()
    {
        var game = NewGameFolder();
        WriteModData(game, 3, completed: 2);
        WriteSaveFile(game, new
        {
            NachoGlobalSave_Version = "1.0.0",
            NachoAchievements_GlobalData = new { },
            NachoAchievements_Player_7 = new { a1 = new { progress = "1", completed = "True" } },
            a2 = "an old key named like an achievement",
        });

        // A marker of 1.0.0 triggers the reset.
        Assert.Contains("Version mismatch detected. Saved: '1.0.0'", Run(game, "connect 7"));

        var save = SaveFile(game);
        // The reset writes the current marker, removes the global section and a stray top-level
        // key, and zeroes the player's save and the mod's data.
        Assert.Equal("2.0.3", (string)save["NachoGlobalSave_Version"]);
        Assert.Null(save["NachoAchievements_GlobalData"]);
        Assert.Null(save["a2"]);
        Assert.All(new[] { save["NachoAchievements_Player_7"], ModData(game) }, achievements =>
            Assert.All(achievements.Children<Newtonsoft.Json.Linq.JProperty>(), a =>
            {
                Assert.Equal("0", (string)a.Value["progress"]);
                Assert.Equal("False", (string)a.Value["completed"]);
            }));

        // After an unlock, a second connect finds a matching marker, so no reset follows, and all
        // three saved achievements are restored.
        Run(game, "connect 7", "unlock a1");
        var output = Run(game, "connect 7");
        Assert.DoesNotContain("Version mismatch", output);
        Assert.Contains("Restored 3 achievements", output);
    }
}
