// The start: plays the host's part. It loads the Guilds stand-in (the killer in an orange guild) and
// the plug-in as BepInEx does, starts a world, lets the second player kill the local player and
// prints what the feed shows.
// Arguments: killer name, victim name, then lines typed into the chat.
using System;
using System.Globalization;
using Guilds;
using Jotunn.Managers;
using SolvoNo.PvpKillFeed;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

string killerName = args.Length > 0 ? args[0] : "Alice";
string victimName = args.Length > 1 ? args[1] : "Bob";

new GameObject("Guilds").AddComponent<GuildsPlugin>();
API.CreateGuild("#ff8800", killerName);
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
GUIManager.CreateCustomGUI();

new GameObject("ZNet").AddComponent<ZNet>();
new GameObject("Game").AddComponent<Game>();
new GameObject("Hud").AddComponent<Hud>();
Chat chat = new GameObject("Chat").AddComponent<Chat>();
Player victim = new GameObject("Player").AddComponent<Player>();
victim.m_name = victimName;
victim.m_playerID = 2;
Player.m_localPlayer = victim;
Player killer = new GameObject("Player").AddComponent<Player>();
killer.m_name = killerName;
killer.m_playerID = 1;
Frames.Step(5);

victim.RPC_Damage(0, new HitData { m_damage = victim.GetHealth() + 10f, m_attacker = killer });
Frames.Step(10);

Transform root = GUIManager.CustomGUIFront.transform.GetChild(0);
Console.WriteLine("Feed rows: " + root.childCount);
for (int i = 0; i < root.childCount; i++)
{
    Transform content = root.GetChild(i).GetChild(0);
    string line = "";
    for (int j = 0; j < content.childCount; j++)
    {
        TextMeshProUGUI name = content.GetChild(j).GetComponent<TextMeshProUGUI>();
        line += name != null
            ? "[" + name.text + " " + Hex(name.color) + "] "
            : "[icon " + (content.GetChild(j).GetComponent<Image>().sprite != null ? "set" : "missing") + "] ";
    }
    Console.WriteLine("  " + line.TrimEnd());
}

for (int i = 2; i < args.Length; i++)
{
    chat.m_input.text = args[i];
    chat.InputText();
}
Frames.Step(5);
Console.WriteLine("Chat:");
foreach (string line in chat.m_lines) Console.WriteLine("  " + line);
Console.WriteLine("Feed shown: " + (root.gameObject.activeSelf ? "yes" : "no"));

static string Hex(Color c) => "#" + PvpKillEvent.Pack(c).ToString("x6", CultureInfo.InvariantCulture);
