/*
 * Drives the HUD kill feed with received kills and config changes, then reads the result off the
 * custom GUI. It covers row order and lifetime, name cleaning, anchoring and alignment, visibility
 * rules, rebuilding after the GUI is recreated, and live reload of the config file. The helpers
 * treat a row's first child as its panel: its CanvasGroup alpha is the fade and its Image is the
 * background. Shown lists each row as "killer > victim" in child order.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Xunit;

namespace SolvoNo.PvpKillFeed.Tests;

public class FeedDisplayTests
{
    private static float Alpha(Transform row) => row.GetChild(0).GetComponent<CanvasGroup>().alpha;

    private static string[] Shown() => HostWorld.Rows().Select(HostWorld.Names).ToArray();

    [Fact]
    public void RowsWaitForAFreeSlotThenSlideInHoldFadeAndLeave()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        KillFeedConfig cfg = world.Plugin.FeedConfig;
        // Two slots, oldest first, a 2 s hold and a 1 s fade; BackgroundAlpha sets only the alpha
        // of a black panel.
        cfg.MaxEntries.Value = 2;
        cfg.NewestOnTop.Value = false;
        cfg.EntryDurationSeconds.Value = 2f;
        cfg.FadeOutSeconds.Value = 1f;
        cfg.BackgroundAlpha.Value = 0.3f;

        HostWorld.Receive("A", "V1", 11L);
        HostWorld.Receive("B", "V2", 12L);
        // Both kills get rows, in arrival order, because NewestOnTop is off.
        Frames.Step(2);
        Assert.Equal(new[] { "A > V1", "B > V2" }, Shown());
        Transform first = HostWorld.Rows()[0];
        Assert.Equal(new Color(0f, 0f, 0f, 0.3f), first.GetChild(0).GetComponent<Image>().color);
        // Still in the hold, so the row is fully opaque.
        Frames.Step(60);
        Assert.Equal(1f, Alpha(first));
        // Now inside the fade.
        Frames.Step(80);
        Assert.InRange(Alpha(first), 0.01f, 0.99f);
        // The fade has finished and the row is removed.
        Frames.Step(40);
        Assert.Empty(HostWorld.Rows());

        // While a kill waits, the rows shown hold 1.25 s and fade 0.25 s instead of 5 s and 2 s.
        cfg.NewestOnTop.Value = true;
        cfg.EntryDurationSeconds.Value = 5f;
        cfg.FadeOutSeconds.Value = 2f;
        // Three kills for two slots, so E waits.
        HostWorld.Receive("C", "V3", 13L);
        HostWorld.Receive("D", "V4", 14L);
        HostWorld.Receive("E", "V5", 15L);
        Frames.Step(3);
        // With newest on top, D sits above C.
        Assert.Equal(new[] { "D > V4", "C > V3" }, Shown());
        // While E waits, the slot count is never exceeded on any step.
        for (int frame = 0; frame < 100; frame++)
        {
            Frames.Step();
            Assert.True(HostWorld.Rows().Count <= 2);
        }
        // E has taken a freed slot at the top and C, the oldest, is gone, so waiting cut C's hold
        // short.
        Assert.Equal("E > V5", Shown()[0]);
        Assert.DoesNotContain("C > V3", Shown());
    }

    [Fact]
    public void NamesLoseAngleBracketsAndKillsWithEmptyNamesAreDropped()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        // Angle brackets are stripped rather than parsed as rich text, so <b>Eve</b> shows as
        // bEve/b.
        HostWorld.Receive("<b>Eve</b>", "Zed", 21L);
        // A name made only of brackets cleans to empty, and the whole kill is dropped, whether it
        // is the killer's or the victim's name.
        HostWorld.Receive("<>", "Zed", 22L);
        HostWorld.Receive("Eve", "<>", 23L);
        Frames.Step(5);
        Assert.Equal(new[] { "bEve/b > Zed" }, Shown());
    }

    [Fact]
    public void EachAnchorPlacesTheRootAndAlignsTheRows()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        KillFeedConfig cfg = world.Plugin.FeedConfig;
        cfg.MaxEntries.Value = 8;
        cfg.OffsetX.Value = 20;
        cfg.OffsetY.Value = 30;
        // Each entry lists the anchor, the expected anchorMin and pivot, the anchoredPosition and
        // the layout alignment. OffsetX is negated on right anchors and OffsetY on top anchors, so
        // TopRight with 20 and 30 lands at (-20,-30).
        var expected = new (HudAnchor Anchor, float X, float Y, float Px, float Py, TextAnchor Align)[]
        {
            (HudAnchor.TopLeft, 0f, 1f, 20f, -30f, TextAnchor.UpperLeft),
            (HudAnchor.TopCenter, 0.5f, 1f, 20f, -30f, TextAnchor.UpperCenter),
            (HudAnchor.TopRight, 1f, 1f, -20f, -30f, TextAnchor.UpperRight),
            (HudAnchor.BottomLeft, 0f, 0f, 20f, 30f, TextAnchor.LowerLeft),
            (HudAnchor.BottomCenter, 0.5f, 0f, 20f, 30f, TextAnchor.LowerCenter),
            (HudAnchor.BottomRight, 1f, 0f, -20f, 30f, TextAnchor.LowerRight),
        };
        long victimId = 30L;
        foreach (var e in expected)
        {
            cfg.Position.Value = e.Anchor;
            world.Plugin.Hud.RefreshLayout();
            // A new victim id on each pass keeps these kills from being dropped as duplicates.
            HostWorld.Receive("A", "V", victimId++);
            Frames.Step();

            RectTransform root = HostWorld.Root;
            Assert.Equal((new Vector2(e.X, e.Y), new Vector2(e.X, e.Y)), (root.anchorMin, root.pivot));
            Assert.Equal(new Vector2(e.Px, e.Py), root.anchoredPosition);
            Assert.Equal(e.Align, root.GetComponent<VerticalLayoutGroup>().childAlignment);
            // Each row panel pivots horizontally on the root's X, so the panels line up with the
            // anchored side.
            Assert.Equal(new Vector2(e.X, 0.5f), ((RectTransform)HostWorld.Rows()[0].GetChild(0)).pivot);
        }

        // A negative OffsetX moves a centred feed but is held at the edge for a side anchor.
        cfg.OffsetX.Value = -20;
        world.Plugin.Hud.RefreshLayout();
        // The loop left the feed at BottomRight, where -20 on a side anchor is held at 0.
        Assert.Equal(new Vector2(0f, 30f), HostWorld.Root.anchoredPosition);
        cfg.Position.Value = HudAnchor.BottomCenter;
        world.Plugin.Hud.RefreshLayout();
        // A centred feed takes -20 as it stands.
        Assert.Equal(new Vector2(-20f, 30f), HostWorld.Root.anchoredPosition);
    }

    [Fact]
    public void TheFeedShowsOnlyWithALocalPlayerAndAVisibleOrAbsentHud()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        GameObject root = HostWorld.Root.gameObject;
        Assert.True(root.activeSelf);

        // With no local player, the root is hidden.
        Player.m_localPlayer = null;
        Frames.Step();
        Assert.False(root.activeSelf);
        Player.m_localPlayer = world.Local;
        // A game HUD that exists but is hidden also hides the feed.
        Hud.instance.m_visible = false;
        Frames.Step();
        Assert.False(root.activeSelf);
        // With no HUD at all, only the local player matters, and the feed shows.
        UnityEngine.Object.Destroy(Hud.instance);
        Frames.Step();
        Assert.True(root.activeSelf);
    }

    [Fact]
    public void ANewCustomGuiBringsBackTheShownRowsBeforeTheWaitingKills()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        world.Plugin.FeedConfig.MaxEntries.Value = 2;
        HostWorld.Receive("A", "V1", 11L);
        HostWorld.Receive("B", "V2", 12L);
        HostWorld.Receive("C", "V3", 13L);
        Frames.Step(3);
        GameObject oldFront = GUIManager.CustomGUIFront;

        // Recreating the custom GUI destroys the old front; the feed rebuilds its root on the new
        // one with no rows yet.
        GUIManager.CreateCustomGUI();
        Assert.True(oldFront == null);
        Assert.NotNull(HostWorld.Root);
        Assert.Empty(HostWorld.Rows());
        Frames.Step();
        // Restoring takes more than one step: A returns first, then B above it, while C keeps
        // waiting because both slots are full again.
        Assert.Equal(new[] { "A > V1" }, Shown());
        Frames.Step(3);
        Assert.Equal(new[] { "B > V2", "A > V1" }, Shown());
    }

    [Fact]
    public void EditingTheConfigFileReanchorsTheRunningFeedWithValuesClamped()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        // Edits the file written on load, and pushes the write time a second ahead so the change
        // counts as newer.
        string path = Path.Combine(world.ConfigFolder, Plugin.PluginGUID + ".cfg");
        File.WriteAllText(path, File.ReadAllText(path)
            .Replace("Position = TopCenter", "Position = BottomLeft")
            .Replace("EntrySpacing = 4", "EntrySpacing = 10")
            .Replace("OffsetX = 0", "OffsetX = -1000")
            .Replace("MaxEntries = 3", "MaxEntries = 99"));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(1));
        Frames.Step();

        RectTransform root = HostWorld.Root;
        VerticalLayoutGroup stack = root.GetComponent<VerticalLayoutGroup>();
        // BottomLeft anchors at the corner, and the negative OffsetX is held at the left edge.
        Assert.Equal((Vector2.zero, new Vector2(0f, 36f)), (root.anchorMin, root.anchoredPosition));
        Assert.Equal((10f, TextAnchor.LowerLeft), (stack.spacing, stack.childAlignment));
        // Out-of-range values are clamped and stored back: OffsetX -1000 becomes -400 and
        // MaxEntries 99 becomes 8.
        Assert.Equal((-400, 8), (world.Plugin.FeedConfig.OffsetX.Value, world.Plugin.FeedConfig.MaxEntries.Value));
    }
}
