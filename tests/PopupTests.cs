/*
 * Checks the popup shown on an unlock: its contents, its sound, its queue and, in the test
 * process, its motion.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static HostProcess;

public class PopupTests
{
    [Fact]
    public void UnlockShowsTheEnhancedPopupWithItsSoundInsteadOfTheModsOwn()
    {
        var output = Run(NewGameFolder(), "unlock first_steps", "show");

        var show = Shows(output)[0];
        Assert.Contains("  EnhancedAchievementPopup\n", show);
        Assert.Contains("Title \"★ 도전과제 달성! ★\"", show);
        Assert.Contains("AchievementName \"First Steps\"", show);
        Assert.Contains("    TrophyIcon\n", show);
        // The mod's own text does not appear.
        Assert.DoesNotContain("achievementGetText", show);
        Assert.Contains("[audio] PlayOneShot levelIncreaseSFX", output);
        // No Badges folder exists during this run.
        Assert.Contains("No AssetBundle or Badges folder found", output);
    }

    [Fact]
    public void PopupsAskedForWhileOneShowsFollowOneAnotherInOrder()
    {
        // Unlocks three achievements at once, then shows the screen every five seconds.
        var shows = Shows(Run(NewGameFolder(),
            "unlock first_steps", "unlock scrap_collector", "unlock survivor", "show",
            "wait 5", "show", "wait 5", "show", "wait 5", "show"));

        string[] expected = { "First Steps", "Scrap Collector", "Survivor" };
        for (int i = 0; i < 3; i++)
        {
            // Each show holds exactly one popup, and they appear in unlock order.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(shows[i], "EnhancedAchievementPopup"));
            Assert.Contains($"AchievementName \"{expected[i]}\"", shows[i]);
        }
        // Once the queue is empty, no popup remains.
        Assert.DoesNotContain("EnhancedAchievementPopup", shows[3]);
    }

    [Fact]
    public void AKeyTheModDoesNotDefineShowsTheKeyItself()
    {
        // An undefined key is shown as its own name.
        Assert.Contains("AchievementName \"no_such_id\"", Shows(Run(NewGameFolder(), "unlock no_such_id", "show"))[0]);
    }

    [Fact]
    public void ThePopupOvershootsItsPlaceOnTheWayInAndDipsBelowItBeforeLeaving()
    {
        InProcess.Run("unlock no_such_id");
        var popup = (RectTransform)InProcess.Find("AchievementsCanvas/EnhancedAchievementPopup");
        var heights = new List<float>();
        // Records the popup's height at each of 300 frames.
        for (int frame = 0; frame < 5 * 60; frame++) { Engine.RunFrame(); heights.Add(popup.anchoredPosition.y); }

        // The first 24 frames must reach below -30, and so must the last 60.
        Assert.True(heights.Take(24).Min() < -30f, "slide-in stops at its place");
        Assert.True(heights.Skip(4 * 60).Min() < -30f, "slide-out leaves with no dip");
    }
}
