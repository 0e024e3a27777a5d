/*
 * Entry point that the loader calls. Load points Core's log at the loader's log, binds five
 * settings in the RequestPopup section and applies the Harmony patches in this assembly. Unload
 * clears the popup's state and removes those patches. The popup reads the settings through the
 * static properties, and SaveRequestPopupState writes its position and pin state back.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ScarletTeleportGUI.Services;

namespace ScarletTeleportGUI;

[BepInPlugin(Guid, "ScarletTeleportGUI", "1.0.0")]
public class Plugin : BasePlugin
{
    public const string Guid = "ScarletTeleportGUI";
    private const string Section = "RequestPopup";

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<int> _maxRows = null!;
    private static ConfigEntry<float> _x = null!;
    private static ConfigEntry<float> _y = null!;
    private static ConfigEntry<bool> _pinned = null!;
    private Harmony? _harmony;

    internal static bool RequestPopupEnabled => _enabled.Value;
    internal static int RequestPopupMaxRows => _maxRows.Value;
    internal static float RequestPopupX => _x.Value;
    internal static float RequestPopupY => _y.Value;
    internal static bool RequestPopupPinned => _pinned.Value;

    public override void Load()
    {
        Core.Log = Log;
        _enabled = Config.Bind(Section, "Enabled", true, "Show a popup for incoming teleport requests.");
        _maxRows = Config.Bind(Section, "MaxRows", 6, "Rows shown at once (1 to 6); the rest wait in the queue.");
        _x = Config.Bind(Section, "X", 0f, "Horizontal position of the popup, from the screen's centre.");
        _y = Config.Bind(Section, "Y", 200f, "Vertical position of the popup's top edge, from the screen's centre.");
        _pinned = Config.Bind(Section, "Pinned", false, "Whether the popup is pinned in place.");

        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(Plugin).Assembly);
    }

    public override bool Unload()
    {
        TeleportRequestPopup.ResetState();
        // Passing this instance's Id removes only the patches that this Harmony instance made,
        // leaving other plug-ins' patches in place.
        _harmony?.UnpatchAll(_harmony.Id);
        return true;
    }

    /// <summary>
    /// Each assignment goes through ConfigEntry.Value, which saves the file, so one call can write
    /// the file once for each changed value.
    /// </summary>
    internal static void SaveRequestPopupState(float x, float y, bool pinned)
    {
        _x.Value = x;
        _y.Value = y;
        _pinned.Value = pinned;
    }
}
