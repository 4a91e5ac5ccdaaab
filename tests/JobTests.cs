/*
 * Drives the plugin end to end, one test per job: loading with default settings, opening and
 * closing the selector, what the window shows, selecting a row, the One and Vanilla modes,
 * unlocking through a scanned stone, blocking input while open, the power key, live setting
 * changes and unloading. Each test starts from PluginTest's fresh world and loaded plugin. It acts
 * through key presses, clicks on drawn controls and frame counts, then checks the player's status
 * effects as "name:ttl" strings, the texts drawn on the last repaint and the static window and
 * input state.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>One test for each job, through the plugin as the host loads and drives it.</summary>
public class JobTests : PluginTest
{
    /// <summary>
    /// Checks the bound defaults and the load message in the captured log, then that in the default
    /// One mode the game's own activation adds nothing.
    /// </summary>
    [Fact]
    public void Load_binds_defaults_and_patches_until_unloaded()
    {
        Assert.True(Plugin.Settings.Enabled.Value);
        Assert.Equal(PowerMode.One, Plugin.Settings.Mode.Value);
        Assert.Equal(KeyCode.F8, Plugin.Settings.ToggleKey.Value.MainKey);
        Assert.Contains("1.0.1 loaded", Log.ToString());
        Player.SetGuardianPower("GP_Eikthyr");
        Assert.False(Player.StartGuardianPower());
        Assert.Empty(Effects(Player));

        // Destroying the manager unloads the plugin, so activation then reaches the game code and
        // adds the effect with the world's ttl of 300.
        Object.Destroy(Manager);
        Assert.True(Player.StartGuardianPower());
        Assert.Equal(new[] { "GP_Eikthyr:300" }, Effects(Player));
    }

    [Fact]
    public void Toggle_key_opens_and_X_or_Close_close()
    {
        // Each press runs one frame, so the window opens and draws on that frame; Click then aims
        // at where "X" or "Close" was drawn.
        Press(KeyCode.F8);
        Assert.True(SelectorWindow.IsOpen);
        Click("X");
        Assert.False(SelectorWindow.IsOpen);
        Press(KeyCode.F8);
        Click("Close");
        Assert.False(SelectorWindow.IsOpen);
    }

    [Fact]
    public void Window_shows_mode_selection_details_and_seven_rows()
    {
        // Only Eikthyr gets its boss key and mounted trophy, so the rows read one SELECTED then
        // six LOCKED.
        UnlockEikthyr();
        Player.SetGuardianPower("GP_Eikthyr");
        Press(KeyCode.F8);
        string[] texts = Engine.Drawn.Select(c => c.Text).ToArray();
        Assert.Contains("PASSIVE  /  Your selected power stays active", texts);
        Assert.Contains("Selected: Eikthyr", texts);
        // The details line joins the power's text and each stat with " · "; "Run stamina: -60%"
        // comes from the world's tooltip line "$se_runstamina: <color=orange>-60%</color>" and its
        // localized word.
        Assert.Contains("Thunder in your stride: you keep going long after others tire, on land and in the water. · " +
            "Run stamina: -60% · Jump stamina: -60% · Swim stamina: -60%", texts);
        // One icon is drawn for each of the seven powers.
        Assert.Equal(7, Engine.Drawn.Count(c => c.Kind == "icon"));
        Assert.Equal(new[] { "SELECTED" }.Concat(Enumerable.Repeat("LOCKED", 6)),
            texts.Where(t => t == "SELECTED" || t == "SELECT" || t == "LOCKED"));
        // An unlocked row shows a short summary, while a locked one, as for Fader, names the boss
        // to defeat.
        Assert.Contains("Less run, jump and swim stamina.", texts);
        Assert.Contains("Defeat Fader to unlock this power.", texts);
    }

    [Fact]
    public void Clicking_an_unlocked_row_selects_it_and_keeps_the_cooldown()
    {
        UnlockEikthyr();
        // A cooldown of 100 set before selecting must survive the switch; the range allows up to
        // one unit of countdown while the click's frame runs.
        Player.m_guardianPowerCooldown = 100f;
        Press(KeyCode.F8);
        // Fader is locked, so clicking its row selects nothing and the name stays empty.
        Click("Fader");
        Assert.Equal("", Player.GetGuardianPowerName());
        Click("Eikthyr");
        Assert.Equal("GP_Eikthyr", Player.GetGuardianPowerName());
        Assert.InRange(Player.m_guardianPowerCooldown, 99f, 100f);
        Assert.NotNull(Drawn("SELECTED"));
        Assert.NotNull(Drawn("Selected: Eikthyr"));
    }

    [Fact]
    public void One_keeps_the_selected_power_without_end_and_Vanilla_puts_it_back()
    {
        UnlockEikthyr();
        Player.SetGuardianPower("GP_Eikthyr");
        // Selecting in One mode adds the power as one status effect with ttl 0, and it is still
        // there unchanged after 600 frames.
        StatusEffect added = Player.GetSEMan().GetStatusEffects().Single();
        Assert.Equal(0f, added.m_ttl);
        Frames(600);
        Assert.Equal(new[] { "GP_Eikthyr:0" }, Effects(Player));

        // Switching to Vanilla removes the passive effect and sets the ttl of that same effect
        // object back to 300.
        SetMode(PowerMode.Vanilla);
        Assert.Empty(Effects(Player));
        Assert.Equal(300f, added.m_ttl);
    }

    [Fact]
    public void A_far_stone_unlocks_its_power_once_scanned_and_locks_when_its_trophy_goes()
    {
        // Moder's stone is the world's fourth, so it is not loaded near the player and exists only
        // as networked data; it unlocks only after the 120 frames that let the plugin scan it, and
        // clearing the trophy locks it again within 30.
        PowerDefinition moder = PowerCatalog.Find("GP_Moder");
        Unlock("defeated_dragon", "TrophyDragonQueen");
        Press(KeyCode.F8);
        Assert.False(PassivePowerService.IsUnlocked(Player, moder));
        Frames(120);
        Assert.True(PassivePowerService.IsUnlocked(Player, moder));
        World.Mount("TrophyDragonQueen", false);
        Frames(30);
        Assert.False(PassivePowerService.IsUnlocked(Player, moder));
    }

    [Fact]
    public void Open_window_blocks_gameplay_and_attacks_wait_for_release_after_it()
    {
        // While the window is open, held Attack and Forward and a pressed Escape reach neither the
        // player nor the game menu, and the cursor stays free.
        Press(KeyCode.F8);
        ZInput.SetButton("Attack", true);
        ZInput.SetButton("Forward", true);
        Input.Press(KeyCode.Escape);
        Frames(3);
        Assert.Null(Player.GetCurrentAttack());
        Assert.Equal(0f, Player.m_moveDir.z);
        Assert.False(Menu.IsVisible());
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        // After closing, movement resumes, but the still-held Attack must be released and pressed
        // again before an attack starts.
        Click("Close");
        Frames(5);
        Assert.Null(Player.GetCurrentAttack());
        Assert.Equal(1f, Player.m_moveDir.z);
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        ZInput.SetButton("Attack", false);
        Frames(1);
        ZInput.SetButton("Attack", true);
        Frames(1);
        Assert.NotNull(Player.GetCurrentAttack());
    }

    [Fact]
    public void Power_key_activates_only_in_Vanilla_and_not_while_the_window_blocks()
    {
        // In One mode the game's power button does nothing and the HUD shows no power.
        Player.SetGuardianPower("GP_Eikthyr");
        ZInput.SetButton("GP", true);
        Frames(1);
        Player.GetGuardianPowerHUD(out StatusEffect hud, out float cooldown);
        Assert.Empty(Effects(Player));
        Assert.Null(hud);

        SetMode(PowerMode.Vanilla);
        // In Vanilla, activation is refused while the window is open and works two frames after it
        // closes, with the world's ttl of 300 and cooldown of 1200.
        Press(KeyCode.F8);
        Assert.False(Player.StartGuardianPower());
        Click("Close");
        Frames(2);
        Assert.True(Player.StartGuardianPower());
        Player.GetGuardianPowerHUD(out hud, out cooldown);
        Assert.Equal(new[] { "GP_Eikthyr:300" }, Effects(Player));
        Assert.Equal("GP_Eikthyr", hud.name);
        Assert.Equal(1200f, cooldown);
    }

    [Fact]
    public void Changing_settings_closes_the_window_and_applies_at_once()
    {
        UnlockEikthyr();
        Player.SetGuardianPower("GP_Eikthyr");
        Press(KeyCode.F8);
        // Disabling closes the window and removes the passive effect at once, and enabling adds it
        // back without a frame running.
        Plugin.Settings.Enabled.Value = false;
        Assert.False(SelectorWindow.IsOpen);
        Assert.Empty(Effects(Player));
        Plugin.Settings.Enabled.Value = true;
        Assert.Equal(new[] { "GP_Eikthyr:0" }, Effects(Player));

        Press(KeyCode.F8);
        // A mode change also closes the open window, and Vanilla keeps no passive effect.
        SetMode(PowerMode.Vanilla);
        Assert.False(SelectorWindow.IsOpen);
        Assert.Empty(Effects(Player));

        // The new toggle key applies at once: F8 no longer opens the window and F9 does.
        Plugin.Settings.ToggleKey.Value = new KeyboardShortcut(KeyCode.F9);
        Press(KeyCode.F8);
        Assert.False(SelectorWindow.IsOpen);
        Press(KeyCode.F9);
        Assert.True(SelectorWindow.IsOpen);
    }

    [Fact]
    public void Unload_closes_resets_restores_unhooks_and_unpatches()
    {
        UnlockEikthyr();
        Player.SetGuardianPower("GP_Eikthyr");
        Press(KeyCode.F8);
        // Unloading with the window open and a passive power kept must close the window, lift the
        // attack block and remove the effect; afterwards mode changes add nothing and the game's
        // own activation works.
        Object.Destroy(Manager);
        Assert.False(SelectorWindow.IsOpen);
        Assert.False(ModalInput.BlocksAttacks);
        Assert.Empty(Effects(Player));
        SetMode(PowerMode.All);
        Assert.Empty(Effects(Player));
        Assert.True(Player.StartGuardianPower());
    }
}
