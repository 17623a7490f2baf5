// Plays the host's part for one test: loads Guilds and the plug-in as BepInEx does, makes the custom
// GUI, the chat, the game's HUD and two players, starts worlds; Dispose unloads the whole scene.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Guilds;
using Jotunn.Managers;
using SolvoNo.PvpKillFeed;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvoNo.PvpKillFeed.Tests;

/// <summary>
/// Each test creates one inside a using block. Tests run one at a time because they share statics
/// such as Player.m_localPlayer, ZRoutedRpc.instance and GUIManager.CustomGUIFront.
/// </summary>
public sealed class HostWorld : IDisposable
{
    /// <summary>
    /// A new temp folder for each world, so every test starts from a freshly written default
    /// config.
    /// </summary>
    public readonly string ConfigFolder = Directory.CreateTempSubdirectory("killfeed").FullName;
    public readonly Plugin Plugin;
    public readonly Chat Chat;
    public readonly Player Local;
    public readonly Player Killer;
    /// <summary>
    /// Stays empty until SpyOnSends is called.
    /// </summary>
    public readonly List<PvpKillEvent> Sent = new List<PvpKillEvent>();
    public ZNet Net;

    public HostWorld()
    {
        // Must be set before Plugin is added, because loading writes the config file into this
        // folder.
        Paths.ConfigPath = ConfigFolder;
        new GameObject("Guilds").AddComponent<GuildsPlugin>();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GUIManager.CreateCustomGUI();
        new GameObject("Hud").AddComponent<Hud>();
        Chat = new GameObject("Chat").AddComponent<Chat>();
        // Bob (id 2) is the local victim and Alice (id 1) the usual killer.
        Local = NewPlayer("Bob", 2);
        Player.m_localPlayer = Local;
        Killer = NewPlayer("Alice", 1);
    }

    public static Player NewPlayer(string name, long id)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_name = name;
        player.m_playerID = id;
        return player;
    }

    /// <summary>Makes ZNet and Game and steps a frame, so Game.Start runs.</summary>
    public void StartWorld(bool dedicated = false)
    {
        Net = new GameObject("ZNet").AddComponent<ZNet>();
        // A dedicated world is also a server; the default world is neither.
        Net.m_isServer = Net.m_isDedicated = dedicated;
        new GameObject("Game").AddComponent<Game>();
        Frames.Step();
    }

    /// <summary>Records each kill sent on the routed RPC, then hands it on to the plug-in's handler.</summary>
    public void SpyOnSends() => ZRoutedRpc.instance.Register<ZPackage>(Network.RpcName, (sender, pkg) =>
    {
        // Reads from a new package built from the bytes, leaving pkg unread for the plug-in's
        // handler.
        Sent.Add(PvpKillEvent.Read(new ZPackage(pkg.GetArray())));
        Network.OnRpc(sender, pkg);
    });

    /// <summary>
    /// Only damage and attacker are set; after Respawn sets health to 100, a 150 hit is lethal.
    /// </summary>
    public void Hit(Character attacker, float damage) => Local.RPC_Damage(0L, new HitData { m_damage = damage, m_attacker = attacker });

    public void Respawn()
    {
        Local.m_health = 100f;
        // Besides reviving, OnSpawned also drops any pending kill credit, as KillFlowTests checks.
        Local.OnSpawned(false);
    }

    /// <summary>A kill from another peer arriving on the routed RPC.</summary>
    public static void Receive(string killer, string victim, long victimId, int killerRgb = 0xFFFFFF, int victimRgb = 0xFFFFFF)
    {
        ZPackage pkg = new ZPackage();
        new PvpKillEvent { Killer = killer, Victim = victim, VictimId = victimId, KillerRgb = killerRgb, VictimRgb = victimRgb }.Write(pkg);
        // Sends a well-formed event over the same routed RPC the plug-in listens on.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Network.RpcName, pkg);
    }

    public string Type(string line)
    {
        Chat.m_input.text = line;
        Chat.InputText();
        // Returns the last chat line: the command's reply, or the typed line itself when it was
        // treated as chat.
        return Chat.m_lines[^1];
    }

    /// <summary>
    /// The feed root is the first child of the front custom GUI, or null before it is built.
    /// </summary>
    public static RectTransform Root => GUIManager.CustomGUIFront.transform.childCount == 0
        ? null : (RectTransform)GUIManager.CustomGUIFront.transform.GetChild(0);

    public static List<Transform> Rows()
    {
        List<Transform> rows = new List<Transform>();
        // Root is checked on every pass, so an absent feed yields an empty list.
        for (int i = 0; Root != null && i < Root.childCount; i++) rows.Add(Root.GetChild(i));
        return rows;
    }

    /// <summary>
    /// Name texts sit at even child indexes of the panel, 0 for the killer and 2 for the victim,
    /// with the icon at 1.
    /// </summary>
    public static TextMeshProUGUI Name(Transform row, int index) => row.GetChild(0).GetChild(index * 2).GetComponent<TextMeshProUGUI>();

    public static string Names(Transform row) => Name(row, 0).text + " > " + Name(row, 1).text;

    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // Console output is restored even if the action throws.
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    public void Dispose()
    {
        // Destroys every object the test made before deleting its config folder.
        Frames.DestroyAll();
        Directory.Delete(ConfigFolder, true);
    }
}
