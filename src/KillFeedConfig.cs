using BepInEx.Configuration;

namespace SolvoNo.PvpKillFeed;

/// <summary>Kill feed HUD settings bound to the plugin's config file.</summary>
public class KillFeedConfig
{
    public ConfigEntry<HudAnchor> Position;
    public ConfigEntry<int>       OffsetX;
    public ConfigEntry<int>       OffsetY;
    public ConfigEntry<bool>      NewestOnTop;
    public ConfigEntry<float>     EntryDurationSeconds;
    public ConfigEntry<float>     FadeOutSeconds;
    public ConfigEntry<int>       MaxEntries;
    public ConfigEntry<int>       FontSize;
    public ConfigEntry<int>       IconSize;
    public ConfigEntry<int>       EntrySpacing;
    public ConfigEntry<float>     BackgroundAlpha;
    public ConfigEntry<int>       BackgroundPadX;
    public ConfigEntry<int>       BackgroundPadY;

    /// <summary>
    /// All keys share the HUD section; renaming a key or section leaves existing user values behind
    /// and restores the default.
    /// </summary>
    public KillFeedConfig(ConfigFile cfg)
    {
        Position = cfg.Bind("HUD", "Position", HudAnchor.TopCenter, "HUD anchor.");
        OffsetX = cfg.Bind("HUD", "OffsetX", 0, IntRange("Horizontal inset (px).", -400, 400));
        // OffsetY has no negative range, unlike OffsetX, so the feed can only be inset from its
        // anchor edge vertically.
        OffsetY = cfg.Bind("HUD", "OffsetY", 36, IntRange("Vertical inset (px).", 0, 400));
        NewestOnTop = cfg.Bind("HUD", "NewestOnTop", true, "New kills appear at the top.");
        // An entry lives EntryDurationSeconds plus FadeOutSeconds in total; with defaults 7 + 2 =
        // 9 seconds.
        EntryDurationSeconds = cfg.Bind("HUD", "EntryDurationSeconds", 7f,
            FloatRange("Seconds fully visible.", 0.5f, 30f));
        // The fade minimum of 0.05 keeps the fade length above zero.
        FadeOutSeconds = cfg.Bind("HUD", "FadeOutSeconds", 2f,
            FloatRange("Fade-out seconds.", 0.05f, 10f));
        // Between 1 and 8 lines; the default shows three.
        MaxEntries = cfg.Bind("HUD", "MaxEntries", 3, IntRange("Max lines on screen.", 1, 8));
        FontSize = cfg.Bind("HUD", "FontSize", 15, IntRange("Name font size.", 8, 36));
        IconSize = cfg.Bind("HUD", "IconSize", 20, IntRange("Sword icon size (px).", 8, 48));
        EntrySpacing = cfg.Bind("HUD", "EntrySpacing", 4, IntRange("Gap between lines (px).", 0, 24));
        // 0 hides the bar behind each line, 1 makes it fully opaque.
        BackgroundAlpha = cfg.Bind("HUD", "BackgroundAlpha", 0.55f,
            FloatRange("Bar opacity 0-1.", 0f, 1f));
        BackgroundPadX = cfg.Bind("HUD", "BackgroundPadX", 5, IntRange("Bar padding X (px).", 0, 32));
        BackgroundPadY = cfg.Bind("HUD", "BackgroundPadY", 1, IntRange("Bar padding Y (px).", 0, 32));
    }

    /// <summary>
    /// Range limits are enforced by BepInEx, which clamps out-of-range values read from the file.
    /// </summary>
    private static ConfigDescription IntRange(string text, int min, int max)
        => new(text, new AcceptableValueRange<int>(min, max));

    private static ConfigDescription FloatRange(string text, float min, float max)
        => new(text, new AcceptableValueRange<float>(min, max));
}
