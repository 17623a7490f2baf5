/*
 * Follows a kill from the local player's death out to the network, and from the network onto the
 * HUD. The first two tests hit the local player and watch the events sent on the routed RPC,
 * checking when credit is given, dropped and sent. The middle test feeds raw packages in to check
 * trimming, malformed data and duplicates. The last tests check that a dedicated server, leaving a
 * world and unloading the plug-in remove the feed and its hooks.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using SolvoNo.PvpKillFeed.Patches;
using UnityEngine;
using Xunit;

namespace SolvoNo.PvpKillFeed.Tests;

public class KillFlowTests
{
    [Fact]
    public void OnlyTheLethalHitOfANamedOtherPlayerGivesCredit()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        world.SpyOnSends();
        Character wolf = new GameObject("Wolf").AddComponent<Character>();

        // A non-player, the victim itself and an unnamed player earn no credit, even with a lethal
        // hit.
        foreach (Character attacker in new Character[] { wolf, world.Local, HostWorld.NewPlayer("", 3) })
        {
            world.Respawn();
            world.Hit(attacker, 150f);
            Frames.Step();
        }
        world.Respawn();
        // A hit on a player already at zero health is not counted as the lethal one.
        world.Local.m_health = 0f;
        world.Hit(world.Killer, 10f);
        Frames.Step();
        Assert.Empty(world.Sent);

        // Credit is dropped when a later hit or SetHealth leaves the player alive, and on respawn.
        world.Respawn();
        world.Hit(world.Killer, 150f);
        // Credit is set right after the lethal hit, before any frame runs.
        Assert.True(CharacterDamagePatch.HasConfirmedKiller);
        world.Local.m_health = 50f;
        // A later hit that leaves the player alive clears the credit, whoever lands it.
        world.Hit(wolf, 10f);
        Assert.False(CharacterDamagePatch.HasConfirmedKiller);
        world.Hit(world.Killer, 150f);
        world.Local.SetHealth(20f);
        Assert.False(CharacterDamagePatch.HasConfirmedKiller);
        world.Hit(world.Killer, 150f);
        // Respawning before the death is handled also clears it, so nothing is sent.
        world.Local.OnSpawned(false);
        Frames.Step();
        Assert.Empty(world.Sent);

        world.Respawn();
        world.Hit(world.Killer, 150f);
        Frames.Step();
        PvpKillEvent sent = Assert.Single(world.Sent);
        // The event carries both names, the victim's id and packed colours, which are white here
        // because no guild exists.
        Assert.Equal(("Alice", "Bob", 2L, GuildColor.WhiteRgb), (sent.Killer, sent.Victim, sent.VictimId, sent.KillerRgb));
    }

    [Fact]
    public void ADeathWithCreditBroadcastsOnceWithinTwoSeconds()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        world.SpyOnSends();

        world.Hit(world.Killer, 150f);
        Frames.Step();
        world.Respawn();
        world.Hit(world.Killer, 150f);
        // The second death falls inside the two-second window, so only the first is sent, however
        // many frames pass.
        Frames.Step(50);
        Assert.Single(world.Sent);

        // Moving unscaledTime past the window lets the next death be sent.
        Time.unscaledTime += 2f;
        world.Respawn();
        world.Hit(world.Killer, 150f);
        Frames.Step();
        Assert.Equal(2, world.Sent.Count);
    }

    [Fact]
    public void ReceivedKillsAreCutCheckedAndDeduplicated()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();

        // Pack clamps each channel to 0..1 and rounds: 2 gives FF, -1 gives 00, and 0.5 gives 0x80
        // (127.5 rounded to 128).
        int rgb = PvpKillEvent.Pack(new Color(2f, -1f, 0.5f));
        Assert.Equal(0xFF0080, rgb);
        // A 40-character killer name is cut to 32.
        HostWorld.Receive(new string('K', 40), "Vic", 7L, rgb);
        ZPackage malformed = new ZPackage();
        malformed.Write("Killer only");
        // A package holding only a killer string produces no row.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Network.RpcName, malformed);
        Frames.Step(2);

        Transform row = Assert.Single(HostWorld.Rows());
        Assert.Equal(new string('K', 32), HostWorld.Name(row, 0).text);
        Assert.Equal(new Color(1f, 0f, 128 / 255f, 1f), HostWorld.Name(row, 0).color);

        // The same victim id inside the window counts as a duplicate even with a different killer;
        // 2.5 s later it shows again.
        HostWorld.Receive("Other", "Vic", 7L);
        Frames.Step(2);
        Assert.Single(HostWorld.Rows());
        Time.unscaledTime += 2.5f;
        HostWorld.Receive("Other", "Vic", 7L);
        Frames.Step(2);
        Assert.Equal(2, HostWorld.Rows().Count);
    }

    [Fact]
    public void ADedicatedServerBuildsNoFeedAndDropsItsClientHooks()
    {
        using HostWorld world = new HostWorld();
        // Capture collects the log lines written to Console while the dedicated world starts.
        string log = HostWorld.Capture(() => world.StartWorld(dedicated: true));

        Assert.Contains("Dedicated server: kill feed UI disabled.", log);
        Assert.Contains("PKF registered. Server=True Dedicated=True", log);
        Assert.Null(world.Plugin.Hud);
        Assert.Null(HostWorld.Root);

        // On a dedicated server, damage gives no credit and chat commands pass through as plain
        // chat.
        world.Hit(world.Killer, 150f);
        Assert.False(CharacterDamagePatch.HasConfirmedKiller);
        Assert.Equal("/disablekillfeed", world.Type("/disablekillfeed"));
    }

    [Fact]
    public void LeavingTheWorldReleasesTheFeedAndTheNextWorldBuildsItAgain()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        HostWorld.Receive("Alice", "Bob", 2L);
        Frames.Step();
        world.Hit(world.Killer, 150f);
        Assert.True(CharacterDamagePatch.HasConfirmedKiller);

        // Destroying ZNet stands for leaving the world: the root goes and pending credit is
        // cleared at once.
        Object.Destroy(world.Net);
        Assert.Null(HostWorld.Root);
        Assert.False(CharacterDamagePatch.HasConfirmedKiller);

        world.Respawn();
        world.StartWorld();
        Assert.NotNull(HostWorld.Root);
        // Victim id 2 shows again without the clock moving, so leaving also reset the duplicate
        // check.
        HostWorld.Receive("Alice", "Bob", 2L);
        Frames.Step();
        Assert.Single(HostWorld.Rows());
    }

    [Fact]
    public void UnloadingRemovesTheFeedAndEveryPatch()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        HostWorld.Receive("Alice", "Bob", 2L);
        Frames.Step();

        // Destroying the plug-in's object unloads it, taking the feed root and every Harmony patch
        // owned by its GUID.
        Object.Destroy(world.Plugin.gameObject);

        Assert.Null(HostWorld.Root);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGUID));
    }
}
