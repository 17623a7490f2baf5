using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace SolvoNo.PvpKillFeed;

/// <summary>
/// Local-only slash commands to show or hide the kill feed. This does not change
/// the BepInEx.cfg file and never notifies the server. The next join or a mod reload resets it.
/// </summary>
public static class ChatCommands
{
    /// <summary>
    /// Registers console versions of both commands; the chat path below handles the same names
    /// typed with a leading slash.
    /// </summary>
    public static void Register()
    {
        CommandManager.Instance.AddConsoleCommand(new DelegateCommand("disablekillfeed",
            "Hide the kill feed on this client for the current session.",
            _ => SetFeedHidden(true)));

        CommandManager.Instance.AddConsoleCommand(new DelegateCommand("enablekillfeed",
            "Show the kill feed on this client. Rejoin also re-enables it.",
            _ => SetFeedHidden(false)));
    }

    [HarmonyPatch(typeof(Chat), "InputText")]
    private static class ChatInputPatch
    {
        /// <summary>
        /// Returning false skips the game's own InputText, so a recognised command is never sent as
        /// a chat message; anything else passes through untouched.
        /// </summary>
        private static bool Prefix(Chat __instance)
        {
            if (__instance == null || __instance.m_input == null)
                return true;

            return !TryHandleChat(__instance.m_input.text);
        }
    }

    public static bool TryHandleChat(string raw)
    {
        // Only input whose very first character is a slash counts, so leading spaces before the
        // slash make it ordinary chat.
        if (string.IsNullOrEmpty(raw) || raw[0] != '/')
            return false;

        var trimmed = raw.Trim();
        // Everything after the first space is dropped, so "/disablekillfeed now" still matches;
        // arguments are ignored.
        var space = trimmed.IndexOf(' ');
        if (space > 0)
            trimmed = trimmed.Substring(0, space);

        if (trimmed.Equals("/disablekillfeed", StringComparison.OrdinalIgnoreCase))
        {
            SetFeedHidden(true);
            return true;
        }

        if (trimmed.Equals("/enablekillfeed", StringComparison.OrdinalIgnoreCase))
        {
            SetFeedHidden(false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Toggles only this client's HUD state; reports rather than acts when the plugin or HUD is not
    /// built yet or the state already matches.
    /// </summary>
    private static void SetFeedHidden(bool hidden)
    {
        if (Plugin.Instance == null || Plugin.Instance.Hud == null)
        {
            Tell("Kill feed is not ready.");
            return;
        }

        if (Plugin.Instance.Hud.LocalHidden == hidden)
        {
            Tell(hidden ? "Kill feed is already hidden." : "Kill feed is already shown.");
            return;
        }

        Plugin.Instance.Hud.SetLocalHidden(hidden);
        Tell(hidden
            ? "Kill feed hidden. Other players still see your kills. /enablekillfeed to show."
            : "Kill feed shown.");
    }

    /// <summary>
    /// Messages are dropped silently when no chat instance exists.
    /// </summary>
    private static void Tell(string message)
    {
        if (Chat.instance != null)
            Chat.instance.AddString(message);
    }

    /// <summary>
    /// Wraps a lambda so each console command needs no class of its own.
    /// </summary>
    private class DelegateCommand : ConsoleCommand
    {
        private readonly string _name;
        private readonly string _help;
        private readonly Action<string[]> _run;

        public DelegateCommand(string name, string help, Action<string[]> run)
        {
            _name = name;
            _help = help;
            _run = run;
        }

        public override string Name => _name;

        public override string Help => _help;

        /// <summary>
        /// Not a cheat, so the commands work without enabling the game's cheat mode.
        /// </summary>
        public override bool IsCheat => false;

        public override void Run(string[] args) => _run(args);
    }
}
