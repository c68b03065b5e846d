/*
 * Checks how PNG badge images in a Badges folder beside the test assembly reach the host's popup,
 * its achievement cards and its debug menu. Each test writes the folder, runs the host as a
 * separate process and deletes the folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static HostProcess;

public class BadgeTests
{
    /// <summary>
    /// Builds only the start of a PNG: eight fixed bytes, an IHDR chunk length of 13, the chunk
    /// name, then width and height, followed by nine zero bytes.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        // Reverses BitConverter's machine-order bytes, which gives big-endian on a little-endian
        // machine.
        byte[] Int(int value) => BitConverter.GetBytes(value).Reverse().ToArray();
        return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.Concat(Int(13)).Concat("IHDR"u8.ToArray())
            .Concat(Int(width)).Concat(Int(height)).Concat(new byte[9]).ToArray();
    }

    /// <summary>Runs the host with a Badges folder beside the plugin's DLL: 01 (64), 02 (48), 05 (32) and an unreadable 03.</summary>
    static string RunWithBadges(params string[] commands)
    {
        var badges = Path.Combine(AppContext.BaseDirectory, "Badges");
        Directory.CreateDirectory(badges);
        try
        {
            File.WriteAllBytes(Path.Combine(badges, "01_a.png"), Png(64, 64));
            File.WriteAllBytes(Path.Combine(badges, "02_b.png"), Png(48, 48));
            File.WriteAllBytes(Path.Combine(badges, "05_c.png"), Png(32, 32));
            File.WriteAllText(Path.Combine(badges, "03_bad.png"), "not a png");
            return Run(NewGameFolder(), commands);
        }
        finally
        {
            // Deleting in finally matters because other tests expect to find no Badges folder,
            // whether this run passes or throws.
            Directory.Delete(badges, true);
        }
    }

    [Fact]
    public void BadgesShowInThePopupAndOnCompletedCards()
    {
        var output = RunWithBadges("unlock first_steps", "show", "wait 5", "unlock scrap_collector", "menu", "show");

        var shows = Shows(output);
        Assert.Contains("TrophyIcon [sprite 64x64]", shows[0]);
        // The text file saved as 03_bad.png is not counted among the loaded images.
        Assert.Contains("Loaded 3 badge images from PNG", output);
        // Cards are printed with eight spaces of indentation, and Skip(1) drops the text before
        // the first card.
        var cards = shows[1].Split("        Card_").Skip(1).ToArray();
        Assert.Contains("BadgeImage [sprite 64x64]", cards[0]);
        Assert.Contains("BadgeImage [sprite 48x48]", cards[1]);
        // A 05 file exists, but this card still expects the placeholder symbol and no sprite.
        Assert.Contains("Symbol \"?\"", cards[4]);
        Assert.DoesNotContain("[sprite", cards[4]);
    }

    [Fact]
    public void AnUnreadableFileLeavesItsSlotEmpty()
    {
        var output = RunWithBadges("press f9Key", "press digit4Key");

        // Slots are numbered by the file prefix, so 03 stays empty while 02 loads.
        Assert.Contains("로드된 뱃지: 3개", output);
        Assert.Contains("뱃지 2: OK", output);
        Assert.Contains("뱃지 3: 없음", output);
    }
}
