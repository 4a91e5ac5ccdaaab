/*
 * BepInEx entry point that wires up settings, input blocking and Harmony patches, then drives the
 * selector and passive powers each frame. Update closes the selector when the mod is off or the
 * local player is absent or dead. It opens the selector on the toggle key when no other UI is up,
 * and reconciles powers at most every half second of unscaled time. Setting changes and unload
 * close the window and either reconcile or restore the player's effects.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Sydabex.ForsakenPowerHotbar;

[BepInPlugin(Guid, "Forsaken Power Hotbar", Version)]
[BepInIncompatibility("com.custom.valheim.forsakenpowerselector")]
[BepInIncompatibility("exampleauthor.mods.passiveforsakenpowers.jvl")]
[BepInIncompatibility("sampleauthor.valheim.PassiveForsakenPowers")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "sydabex.forsakenpowerhotbar";
    public const string Version = "1.0.1";

    public static Plugin Instance { get; private set; }
    public static ModSettings Settings { get; private set; }
    public static ManualLogSource Log { get; private set; }

    Harmony _harmony;
    float _nextReconcile;
    bool _reconcileFailed;

    void Awake()
    {
        Instance = this;
        Log = Logger;
        Settings = new ModSettings(Config);
        // Touching ModalInput here makes missing game fields fail at load instead of during play.
        ModalInput.Validate();
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Settings.Enabled.SettingChanged += SettingsChanged;
        Settings.Mode.SettingChanged += SettingsChanged;
        Log.LogInfo("Forsaken Power Hotbar " + Version + " loaded. F8 opens the modal selector.");
    }

    void Update()
    {
        ModalInput.Update();
        Player player = Player.m_localPlayer;
        if (!Settings.Enabled.Value || player == null || player.IsDead())
        {
            SelectorWindow.Close();
            return;
        }

        if (Settings.ToggleKey.Value.IsDown() &&
            !SelectorWindow.IsOpen && CanOpen())
        {
            SelectorWindow.Open();
        }

        // Also waits for ObjectDB, because Reconcile needs its effect templates.
        if (Time.unscaledTime < _nextReconcile || ObjectDB.instance == null)
            return;
        // The next attempt is scheduled before the call, so a failing Reconcile is retried every
        // 0.5 s, for example at 12.0 and then 12.5.
        _nextReconcile = Time.unscaledTime + 0.5f;
        try
        {
            PassivePowerService.Reconcile(player);
            _reconcileFailed = false;
        }
        catch (Exception e)
        {
            // Logs only the first failure in a run; a successful pass rearms the log.
            if (!_reconcileFailed)
                Log.LogError("Passive reconciliation failed: " + e);
            _reconcileFailed = true;
        }
    }

    static bool CanOpen()
    {
        return !Menu.IsVisible() && !Console.IsVisible() &&
               !InventoryGui.IsVisible() && !StoreGui.IsVisible() &&
               !TextInput.IsVisible() && !Minimap.IsOpen() &&
               (Chat.instance == null || !Chat.instance.HasFocus());
    }

    /// <summary>
    /// Runs after every Update each frame and reapplies the unlocked, visible cursor while the
    /// selector is open.
    /// </summary>
    void LateUpdate()
    {
        if (SelectorWindow.IsOpen)
            ModalInput.ShowCursor();
    }

    void OnGUI()
    {
        SelectorWindow.Draw();
    }

    void SettingsChanged(object sender, EventArgs args)
    {
        SelectorWindow.Close();
        if (Player.m_localPlayer == null)
            return;

        if (Settings.Enabled.Value)
            PassivePowerService.Reconcile(Player.m_localPlayer);
        else
            PassivePowerService.Restore(Player.m_localPlayer);
    }

    void OnDestroy()
    {
        SelectorWindow.Close();
        ModalInput.Reset();
        if (Player.m_localPlayer != null)
            PassivePowerService.Restore(Player.m_localPlayer);
        if (Settings != null)
        {
            Settings.Enabled.SettingChanged -= SettingsChanged;
            Settings.Mode.SettingChanged -= SettingsChanged;
        }
        // Removes only the patches registered under this Harmony id.
        _harmony?.UnpatchAll(_harmony.Id);
        Instance = null;
    }
}
