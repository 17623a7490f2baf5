/*
 * Turns players into display names: OfPlayer prefers the network name, falls back to the hover
 * name, and treats "..." like an empty name. Sanitize removes angle brackets, which TextMeshPro
 * would read as rich-text tags, and trims whitespace.
 */
namespace SolvoNo.PvpKillFeed
{
    public static class NameResolver
    {
        /// <summary>Display name for a live player (no "Unnamed" filler).</summary>
        public static string OfPlayer(Player player)
        {
            if (player == null) return "";
            string net = player.GetPlayerName();
            if (!string.IsNullOrEmpty(net) && net != "...") return Sanitize(net);
            string hover = player.GetHoverName();
            if (!string.IsNullOrEmpty(hover) && hover != "...") return Sanitize(hover);
            return "";
        }

        public static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.Replace("<", "").Replace(">", "").Trim();
        }
    }
}
