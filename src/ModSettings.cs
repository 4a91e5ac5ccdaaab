/*
 * Binds the three BepInEx config entries that other code reads through Plugin.Settings: an on/off
 * switch, the PowerMode and the selector shortcut.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Sydabex.ForsakenPowerHotbar;

public sealed class ModSettings
{
    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<PowerMode> Mode { get; }
    public ConfigEntry<KeyboardShortcut> ToggleKey { get; }

    public ModSettings(ConfigFile config)
    {
        Enabled = config.Bind("General", "ModEnabled", true,
            "Enable the selector and power mode.");
        // Defaults to One, so a fresh config makes only the selected power passive.
        Mode = config.Bind("General", "PowerAmount", PowerMode.One,
            "One: selected power is passive. All: unlocked powers are passive. Vanilla: normal power activation.");
        ToggleKey = config.Bind("Selector", "ToggleKey",
            new KeyboardShortcut(KeyCode.F8),
            "Open the modal power selector. Use Close or X to dismiss it.");
    }
}
