// Stand-in for the optional Guilds plug-in (assembly Guilds): just what GuildColor reflects on, and a
// host call that makes a guild. Not the real plug-in.
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace Guilds
{
    /// <summary>Loading it registers the Guilds GUID and starts with no guilds.</summary>
    [BepInPlugin("org.bepinex.plugins.guilds", "Guilds", "1.0.0")]
    public class GuildsPlugin : BaseUnityPlugin
    {
        private void Awake() => API.GetGuilds().Clear();
    }

    public class GuildGeneral
    {
        public string color;
    }

    public class PlayerReference
    {
        public string name;
    }

    public class Guild
    {
        public GuildGeneral General = new GuildGeneral();
        public Dictionary<PlayerReference, int> Members = new Dictionary<PlayerReference, int>();
    }

    public static class API
    {
        private static readonly List<Guild> s_guilds = new List<Guild>();

        public static List<Guild> GetGuilds() => s_guilds;

        public static Guild GetPlayerGuild(Player player)
            => s_guilds.Find(guild => guild.Members.Keys.Any(member => member.name == player.GetPlayerName()));

        /// <summary>Host: makes a guild with a colour and member names.</summary>
        public static Guild CreateGuild(string color, params string[] memberNames)
        {
            Guild guild = new Guild { General = { color = color } };
            foreach (string name in memberNames) guild.Members[new PlayerReference { name = name }] = 0;
            s_guilds.Add(guild);
            return guild;
        }
    }
}
