using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SolvoNo.PvpKillFeed;

/// <summary>
/// Soft dependency on Guilds (guild.general.color). Optional; names render white without it.
/// </summary>
public static class GuildColor
{
    /// <summary>
    /// Presence is checked by this plugin GUID before any reflection is attempted.
    /// </summary>
    public const string GuildsPluginGuid = "org.bepinex.plugins.guilds";

    public static readonly Color White = Color.white;
    public static readonly int WhiteRgb = PvpKillEvent.Pack(Color.white);

    /// <summary>
    /// Set before any lookup, so a failed bind is not retried; every public entry point calls Init
    /// so callers need no ordering.
    /// </summary>
    private static bool _initialized;
    private static bool _available;

    private static MethodInfo _getPlayerGuild;
    private static MethodInfo _getGuilds;
    private static FieldInfo _generalField;
    private static FieldInfo _colorField;
    private static FieldInfo _membersField;

    public static void Init()
    {
        if (_initialized)
            return;

        _initialized = true;

        if (!Chainloader.PluginInfos.ContainsKey(GuildsPluginGuid))
        {
            Plugin.Log.LogInfo("Guilds is not loaded. Names will render white.");
            return;
        }

        var apiType = FindType("Guilds.API");
        var guildType = FindType("Guilds.Guild");
        var generalType = FindType("Guilds.GuildGeneral");

        if (apiType == null || guildType == null || generalType == null)
        {
            Plugin.Log.LogWarning("Guilds is present but its API types could not be resolved.");
            return;
        }

        _getPlayerGuild = apiType.GetMethod("GetPlayerGuild",
            BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Player) }, null);
        _getGuilds = apiType.GetMethod("GetGuilds",
            BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
        _generalField = guildType.GetField("General", BindingFlags.Public | BindingFlags.Instance);
        _membersField = guildType.GetField("Members", BindingFlags.Public | BindingFlags.Instance);
        _colorField = generalType.GetField("color", BindingFlags.Public | BindingFlags.Instance);

        // Colour needs only GetPlayerGuild, General and color; GetGuilds and Members may be
        // missing, which just disables the offline name scan.
        _available = _getPlayerGuild != null && _generalField != null && _colorField != null;

        Plugin.Log.LogInfo(_available
            ? "Bound to Guilds.API for live guild RGB colors."
            : "Failed to bind Guilds.API. Names will render white.");
    }

    public static bool IsAvailable
    {
        get
        {
            Init();
            return _available;
        }
    }

    /// <summary>
    /// Packed guild color for a live player. White if Guilds is absent or the player is unguilded.
    /// </summary>
    public static int RgbFor(Player player) => ColorToRgb(ColorFor(player));

    /// <summary>
    /// Packed guild color for a victim name (works after they disconnect, via guild roster scan).
    /// </summary>
    public static int RgbForName(string playerName) => ColorToRgb(ColorForName(playerName));

    /// <summary>
    /// Any exception from the reflected call is swallowed and yields white, so a changed Guilds API
    /// cannot break the feed.
    /// </summary>
    public static Color ColorFor(Player player)
    {
        Init();
        if (!_available || player == null || _getPlayerGuild == null)
            return White;

        try
        {
            var guild = _getPlayerGuild.Invoke(null, new object[] { player });
            return ReadGuildColor(guild);
        }
        catch
        {
            return White;
        }
    }

    /// <summary>
    /// A connected player is resolved directly; otherwise every guild roster is scanned, which lets
    /// a victim who already left still get a colour.
    /// </summary>
    public static Color ColorForName(string playerName)
    {
        Init();
        if (string.IsNullOrEmpty(playerName))
            return White;

        var live = FindLivePlayer(playerName);
        if (live != null)
            return ColorFor(live);

        return ColorFromGuildScan(playerName);
    }

    public static int ColorToRgb(Color color) => PvpKillEvent.Pack(color);

    private static Color ColorFromGuildScan(string playerName)
    {
        // GetGuilds is optional, so a failed bind here means offline names stay white.
        if (_getGuilds == null)
            return White;

        try
        {
            var guilds = _getGuilds.Invoke(null, null) as IEnumerable;
            if (guilds == null)
                return White;

            foreach (var guild in guilds)
            {
                if (GuildContainsPlayer(guild, playerName))
                    return ReadGuildColor(guild);
            }
        }
        catch
        {
            // ignored
        }

        return White;
    }

    private static Color ReadGuildColor(object guild)
    {
        if (guild == null || _generalField == null || _colorField == null)
            return White;

        var general = _generalField.GetValue(guild);
        if (general == null)
            return White;

        var html = _colorField.GetValue(general) as string;
        return ParseHtml(html);
    }

    private static bool GuildContainsPlayer(object guild, string playerName)
    {
        if (guild == null || _membersField == null)
            return false;

        // Members must be an IDictionary whose keys carry a public "name" field; anything else
        // counts as no match.
        if (!(_membersField.GetValue(guild) is IDictionary members))
            return false;

        foreach (var key in members.Keys)
        {
            if (key == null)
                continue;

            // The field is looked up per key because key types are only known at runtime.
            var nameField = key.GetType().GetField("name", BindingFlags.Public | BindingFlags.Instance);
            var name = nameField?.GetValue(key) as string;
            // Case-insensitive, matching FindLivePlayer, so both paths agree on the same name.
            if (string.Equals(name, playerName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static Player FindLivePlayer(string playerName)
    {
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null)
                continue;

            if (string.Equals(NameResolver.OfPlayer(player), playerName, StringComparison.OrdinalIgnoreCase))
                return player;
        }

        return null;
    }

    /// <summary>
    /// Tries the assembly-qualified name first, then scans loaded assemblies for one named Guilds
    /// and returns its lookup result even if null.
    /// </summary>
    private static Type FindType(string fullName)
    {
        var type = Type.GetType(fullName + ", Guilds");
        if (type != null)
            return type;

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.GetName().Name != "Guilds")
                continue;
            return asm.GetType(fullName);
        }

        return null;
    }

    /// <summary>
    /// Accepts colours with or without a leading '#', e.g. "ff8800" becomes "#ff8800"; blank or
    /// unparsable input gives white.
    /// </summary>
    private static Color ParseHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return White;

        var normalized = html.Trim();
        if (normalized[0] != '#')
            normalized = "#" + normalized;

        if (!ColorUtility.TryParseHtmlString(normalized, out var color))
            return White;

        // Alpha is forced opaque so a translucent guild colour never dims the name.
        color.a = 1f;
        return color;
    }
}
