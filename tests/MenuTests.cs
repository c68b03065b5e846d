/*
 * Tests the achievements menu inside the test process against the shared host, whose data has a1
 * to a12 with the first two completed. xUnit makes a new instance for each test, so the
 * constructor opens the menu every time. Dispose releases anything a test held and closes the menu
 * if it is still open, so the next test starts from the same state. The helpers find objects under
 * the menu's panel and read text, card positions and screen centres.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using static InProcess;
using Mod = NachoAchievements.NachoAchievements;

public class MenuTests : IDisposable
{
    const string Panel = "AchievementsCanvas/EnhancedAchievementsUI/BackgroundPanel/";

    public MenuTests() => Run("menu");

    public void Dispose()
    {
        // Releases the stick, arrow key and mouse button that tests hold down.
        Run("stick 0", "up downArrowKey", "up leftButton");
        // A non-empty AchievementsText means the menu is still open, as the close test shows.
        if (Mod.AchievementsText.Count > 0) Run("press escapeKey");
    }

    /// <summary>
    /// Find returns null for a missing or inactive object, so the GetComponent call then throws and
    /// fails the test.
    /// </summary>
    static string Text(string path) => Find(Panel + path).GetComponent<TextMeshProUGUI>().text;
    static string Description => Text("DescriptionPanel/DescriptionText");
    static float CardY(int i) => ((RectTransform)Find(Panel + $"ContentArea/Card_{i}")).anchoredPosition.y;

    /// <summary>
    /// Unity's GetWorldCorners gives bottom-left first and top-right third, and their mean is the
    /// centre.
    /// </summary>
    static Vector2 Centre(string path)
    {
        var corners = new Vector3[4];
        ((RectTransform)Find(path)).GetWorldCorners(corners);
        return ((Vector2)corners[0] + corners[2]) * 0.5f;
    }

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator under any locale.
    /// </summary>
    static string Mouse(Vector2 point) => string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", point.x, point.y);

    [Fact]
    public void TheMenuOpensWithCardsProgressAndTheFirstDescription()
    {
        // Twelve achievements make Card_0 to Card_11.
        Assert.NotNull(Find(Panel + "ContentArea/Card_11"));
        Assert.Null(Find(Panel + "ContentArea/Card_12"));
        // Card_1 holds the second achievement, so Card_i holds achievement i+1.
        Assert.Equal("Achievement 2", Text("ContentArea/Card_1/Title"));
        Assert.Equal("★ 달성 완료", Text("ContentArea/Card_1/Status"));
        Assert.Equal("○ 미달성", Text("ContentArea/Card_2/Status"));
        // 2 of 12 is 16.67 %, shown with one decimal.
        Assert.Equal("2/12 (16.7%)", Text("ProgressBg/ProgressText"));
        // The end glow only appears after a short wait.
        Run("wait 0.05");
        Assert.NotNull(Find(Panel + "ProgressBg/ProgressFill/EndGlow"));
        Assert.Equal("Description 1", Description);
        Assert.Null(Find("AchievementsCanvas/AchievementsText"));
        Assert.Null(Find("QuickMenuCanvas/mainButtonsPanel"));
    }

    [Fact]
    public void WithEveryAchievementCompletedTheBarTurnsToARainbow()
    {
        // Closing first lets the reopened menu rebuild from the changed data.
        Run("press escapeKey");
        foreach (var achievement in Mod.Achievements.Values) achievement["completed"] = "True";
        try
        {
            Run("menu", "wait 0.1");
            Assert.Equal("★ 12/12 (100%) - 완전 정복! ★", Text("ProgressBg/ProgressText"));
            // All completed gives 128 segments, Seg0 to Seg127.
            Assert.NotNull(Find(Panel + "ProgressBg/ProgressFill/Seg127"));
            Assert.Null(Find(Panel + "ProgressBg/ProgressFill/Seg128"));
        }
        finally
        {
            // Restores a3 to a12, leaving the first two completed as the shared data expects.
            foreach (var achievement in Mod.Achievements.Values.Skip(2)) achievement["completed"] = "False";
        }
    }

    [Fact]
    public void KeysMoveTheSelectionOneCardAtATimeAndStopAtTheEnds()
    {
        // Two moves down from the first card lead to the third.
        Run("press downArrowKey", "press sKey");
        Assert.Equal("Description 3", Description);
        // The third Up would pass the top and is ignored, so the selection rests on the first
        // card.
        Run("press upArrowKey", "press wKey", "press upArrowKey");
        Assert.Equal("Description 1", Description);

        // Held: the next move 0.4 s after the first, then one every 0.12 s, each after the frame
        // whose countdown reaches zero.
        Run("down downArrowKey", "wait 1", "up downArrowKey");
        // One second of holding moves from the first card to the sixth.
        Assert.Equal("Description 6", Description);
        // The held selection scrolled the list so that card 5 sits at -180.
        Assert.Equal(-200f + 20f, CardY(5));

        Run("down downArrowKey", "wait 3", "up downArrowKey");
        // Three seconds would pass the end, so the selection stops at the last card.
        Assert.Equal("Description 12", Description);
    }

    [Fact]
    public void TheWheelAndTheScrollbarScrollWithinTheListsLimits()
    {
        // Wheel up at the top changes nothing, so 220 is the top position.
        Run("wheel 120");
        Assert.Equal(220f, CardY(0));
        // One wheel step down scrolls the list by 60.
        Run("wheel -120");
        Assert.Equal(280f, CardY(0));
        Run("wheel -12000");
        // The list clamps at 12 × 78 = 936 of content less a 500 view, giving 220 + 436 = 656.
        Assert.Equal(220f + 12 * 78 - 500, CardY(0));

        var bar = Centre(Panel + "ScrollbarBg");
        // Pressing above the bar's centre and dragging further up brings the list back to the top.
        Run(Mouse(bar + new Vector2(0f, 240f)), "down leftButton", Mouse(bar + new Vector2(0f, 500f)));
        Assert.Equal(220f, CardY(0));
    }

    [Fact]
    public void AClickOnACardSelectsIt()
    {
        Run(Mouse(Centre(Panel + "ContentArea/Card_3")), "press leftButton");
        Assert.Equal("Description 4", Description);
    }

    [Fact]
    public void TheGamepadsDpadAndStickMoveTheSelection()
    {
        Run("press dpad.down", "press dpad.down", "press dpad.up");
        Assert.Equal("Description 2", Description);
        // Half a second of stick moves four cards, from the second to the sixth.
        Run("stick -1", "wait 0.5", "stick 0");
        Assert.Equal("Description 6", Description);
    }

    [Theory]
    [InlineData("escapeKey")]
    [InlineData("startButton")]
    [InlineData("buttonEast")]
    public void ReleasingEscapeStartOrBClosesTheMenu(string control)
    {
        // Pressing alone leaves the menu open; it closes on release.
        Run($"down {control}");
        Assert.NotNull(Find("AchievementsCanvas/EnhancedAchievementsUI"));
        Run($"up {control}");
        Assert.Null(Find("AchievementsCanvas/EnhancedAchievementsUI"));
        Assert.Empty(Mod.AchievementsText);
        Assert.NotNull(Find("QuickMenuCanvas/mainButtonsPanel"));
    }
}
