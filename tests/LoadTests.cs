/*
 * Checks what loading the plug-in does by itself, and then the shortest path from a hit to the
 * HUD. The first test clears Jotunn's command table and captures the log while HostWorld is built.
 * It then checks the config file, both commands and the sorted list of patched methods. The second
 * test lands one lethal hit and checks the row's names and icon.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SolvoNo.PvpKillFeed.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingWritesTheConfigRegistersCommandsAndAppliesThePatches()
    {
        // Cleared so the checks below prove that this load registered both commands.
        CommandManager.Instance.Commands.Clear();
        HostWorld world = null;
        // world is assigned inside the lambda so the construction log is captured and the world is
        // still disposed.
        string log = HostWorld.Capture(() => world = new HostWorld());
        using (world)
        {
            Assert.Contains("[Info   :PvP Kill Feed] PvP Kill Feed v1.2.0 loaded.", log);
            string[] lines = File.ReadAllLines(Path.Combine(world.ConfigFolder, Plugin.PluginGUID + ".cfg"));
            // Exactly one section, [HUD], holding thirteen settings.
            Assert.Equal(new[] { "[HUD]" }, lines.Where(l => l.StartsWith("[")));
            Assert.Equal(13, lines.Count(l => l.Contains(" = ")));
            Assert.Contains("MaxEntries = 3", lines);

            Assert.True(CommandManager.Instance.Commands.ContainsKey("disablekillfeed"));
            Assert.True(CommandManager.Instance.Commands.ContainsKey("enablekillfeed"));

            string[] patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGUID))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            // Sorted Type.Method names, so the comparison does not depend on the order patches
            // were applied.
            Assert.Equal(new[] { "Character.RPC_Damage", "Character.SetHealth", "Chat.InputText", "Game.Start",
                "Player.OnDeath", "Player.OnSpawned", "ZNet.OnDestroy" }, patched);
        }
    }

    [Fact]
    public void ALethalHitFromAnotherPlayerShowsOneRow()
    {
        using HostWorld world = new HostWorld();
        world.StartWorld();
        world.Hit(world.Killer, 150f);
        Frames.Step(3);

        Transform row = Assert.Single(HostWorld.Rows());
        Assert.Equal("Alice > Bob", HostWorld.Names(row));
        // The icon is the panel's child 1, between the two names, and is the shared sword sprite.
        Sprite icon = row.GetChild(0).GetChild(1).GetComponent<Image>().sprite;
        Assert.NotNull(icon);
        Assert.Same(KillFeedAssets.Sword, icon);
    }
}
