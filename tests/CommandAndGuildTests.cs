/*
 * Checks the chat and console commands that hide and show the kill feed, and how guild colours
 * reach both the sent kill event and the drawn row. Each test builds a fresh HostWorld and starts
 * a world. It then feeds kills in through HostWorld.Receive or a real hit, steps frames, and reads
 * the HUD rows back out of the custom GUI.
 */
using System.Linq;
using Guilds;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SolvoNo.PvpKillFeed.Tests;

public class CommandAndGuildTests
{
    /// <summary>
    /// The exact reply to hiding, used by both the chat test and the console test, so both paths
    /// must print the same text.
    /// </summary>
    private const string Hidden = "Kill feed hidden. Other players still see your kills. /enablekillfeed to show.";

    [Fact]
    public void ChatCommandsHideAndShowTheFeedAndAnythingElseIsChat()
    {
        using HostWorld world = new HostWorld();
        // Before StartWorld there is no feed, so the command reports that it is not ready instead
        // of hiding anything.
        Assert.Equal("Kill feed is not ready.", world.Type("/disablekillfeed"));
        world.StartWorld();
        // With a single slot, B stays waiting behind A, which the loop at the end relies on.
        world.Plugin.FeedConfig.MaxEntries.Value = 1;
        HostWorld.Receive("A", "V1", 11L);
        HostWorld.Receive("B", "V2", 12L);
        Frames.Step();

        // Matching ignores case and any words after the command.
        Assert.Equal(Hidden, world.Type("/DisableKillFeed now"));
        Frames.Step();
        Assert.False(HostWorld.Root.gameObject.activeSelf);
        Assert.Equal("Kill feed is already hidden.", world.Type("/disablekillfeed"));
        HostWorld.Receive("C", "V3", 13L);
        Assert.Equal("Kill feed shown.", world.Type("/enablekillfeed"));
        Frames.Step();
        Assert.True(HostWorld.Root.gameObject.activeSelf);
        Assert.Equal("Kill feed is already shown.", world.Type("/ENABLEKILLFEED"));
        // A leading space or an extra letter means the line is not a command, and it passes
        // through as ordinary chat.
        Assert.Equal(" /disablekillfeed", world.Type(" /disablekillfeed"));
        Assert.Equal("/disablekillfeeds", world.Type("/disablekillfeeds"));
        // The command lines themselves never land in the chat log.
        Assert.DoesNotContain(world.Chat.m_lines, line => line.StartsWith("/D") || line.StartsWith("/e"));

        // The kill that waited and the one that came while hidden never show.
        for (int frame = 0; frame < 600; frame++)
        {
            Frames.Step();
            Assert.All(HostWorld.Rows(), row => Assert.Equal("A > V1", HostWorld.Names(row)));
        }
        // After A expires the feed ends empty: neither the waiting B nor C, which arrived while
        // hidden, ever gets a row.
        Assert.Empty(HostWorld.Rows());
    }

    [Fact]
    public void ConsoleCommandsHideAndShowTheFeed()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();

        // RunConsoleLine returns true for a handled command; the reply still goes to chat and is
        // read back as the last line.
        Assert.True(CommandManager.Instance.RunConsoleLine("disablekillfeed"));
        Frames.Step();
        Assert.Equal(Hidden, world.Chat.m_lines.Last());
        Assert.False(HostWorld.Root.gameObject.activeSelf);
        Assert.True(CommandManager.Instance.RunConsoleLine("enablekillfeed"));
        Frames.Step();
        Assert.Equal("Kill feed shown.", world.Chat.m_lines.Last());
        Assert.True(HostWorld.Root.gameObject.activeSelf);
    }

    [Fact]
    public void GuildColoursColourTheSentKillAndTheRow()
    {
        using HostWorld world = new HostWorld();
        // Colours are accepted with or without a leading '#'. The trailing 80 in Hild's colour
        // does not reach the row, whose alpha stays 1. Ivar's unparsable colour falls back to
        // white.
        API.CreateGuild("ff8800", "Gerd");
        API.CreateGuild("#00ff0080", "Hild");
        API.CreateGuild("#ff88zz", "Ivar");
        world.Killer.m_name = "Gerd";
        world.Local.m_name = "Hild";
        world.StartWorld();
        world.SpyOnSends();

        world.Hit(world.Killer, 150f);
        Frames.Step();
        PvpKillEvent sent = Assert.Single(world.Sent);
        // Colours travel in the event as packed 0xRRGGBB integers, one for each side.
        Assert.Equal((0xFF8800, 0x00FF00), (sent.KillerRgb, sent.VictimRgb));
        Frames.Step();
        Transform row = Assert.Single(HostWorld.Rows());
        // Unpacking divides each byte by 255, so 0x88 becomes 0x88/255, with alpha 1.
        Assert.Equal(new Color(1f, 0x88 / 255f, 0f, 1f), HostWorld.Name(row, 0).color);
        Assert.Equal(new Color(0f, 1f, 0f, 1f), HostWorld.Name(row, 1).color);
        Assert.Equal(new Color(0f, 1f, 0f, 1f), GuildColor.ColorFor(world.Local));

        Assert.Equal(GuildColor.WhiteRgb, GuildColor.RgbFor(HostWorld.NewPlayer("Ivar", 4L)));
        // A player in no guild is also white.
        Assert.Equal(GuildColor.WhiteRgb, GuildColor.RgbFor(HostWorld.NewPlayer("Jon", 5L)));
        // Once the killer object is destroyed, the lookup by name still finds Gerd's colour and
        // ignores case.
        Object.Destroy(world.Killer.gameObject);
        Assert.Equal(0xFF8800, GuildColor.RgbForName("gERD"));
        Assert.Equal(GuildColor.WhiteRgb, GuildColor.RgbForName("Nobody"));
    }
}
