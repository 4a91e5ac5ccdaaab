/*
 * Shuts off the local player's gameplay input while the selector window is open and for one frame
 * after it closes. Open and Close save and restore the cursor and cancel any attack through
 * reflected Humanoid and Player fields. The Harmony patches below read BlockGameplay and
 * BlocksAttacks to refuse TakeInput, zero controls, stop StartAttack and skip Menu.Update. After
 * either call, attacks stay blocked until Update sees all six attack, secondary and block buttons
 * released.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Sydabex.ForsakenPowerHotbar;

public static class ModalInput
{
    static readonly string[] AttackButtons =
    {
        "Attack", "SecondaryAttack", "Block",
        "JoyAttack", "JoySecondaryAttack", "JoyBlock"
    };

    /// <summary>
    /// These fields are resolved once, when the type initializes. A missing field makes that fail,
    /// and Validate forces the failure at load.
    /// </summary>
    static readonly FieldInfo CurrentAttack = RequiredField(typeof(Humanoid), "m_currentAttack");
    static readonly FieldInfo PreviousAttack = RequiredField(typeof(Humanoid), "m_previousAttack");
    static readonly FieldInfo DrawTime = RequiredField(typeof(Humanoid), "m_attackDrawTime");
    static readonly FieldInfo PrimaryQueue = RequiredField(typeof(Player), "m_queuedAttackTimer");
    static readonly FieldInfo SecondaryQueue = RequiredField(typeof(Player), "m_queuedSecondAttackTimer");
    static readonly FieldInfo AutoRun = RequiredField(typeof(Player), "m_autoRun");

    static bool _waitForRelease;
    /// <summary>
    /// Starts at -10 so the grace check is false from frame 0. Close stores the current frame, so
    /// closing on frame 500 blocks through frame 501.
    /// </summary>
    static int _closedFrame = -10;
    static CursorLockMode _savedLock;
    static bool _savedVisible;
    static bool _savedRequested;

    public static bool BlockGameplay => SelectorWindow.IsOpen || Time.frameCount <= _closedFrame + 1;
    public static bool BlocksAttacks => BlockGameplay || _waitForRelease;

    static FieldInfo RequiredField(Type type, string name) =>
        AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);

    public static void Validate() => _ = CurrentAttack;

    /// <summary>
    /// Saves the cursor state first, before ShowCursor overwrites it, so that Close can restore it.
    /// </summary>
    public static void Open()
    {
        _savedLock = ZCursor.LockState;
        _savedVisible = Cursor.visible;
        _savedRequested = ZCursor.IsRequested;
        // Set on open as well as on close, so a button held at either moment must be let go before
        // attacking.
        _waitForRelease = true;
        CancelAttack(Player.m_localPlayer);
        ShowCursor();
    }

    public static void Close()
    {
        _closedFrame = Time.frameCount;
        _waitForRelease = true;
        CancelAttack(Player.m_localPlayer);
        ZCursor.LockState = _savedLock;
        if (_savedRequested) ZCursor.Show();
        else ZCursor.Hide();
        Cursor.visible = _savedVisible;
    }

    public static void ShowCursor()
    {
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }

    public static void Update()
    {
        if (SelectorWindow.IsOpen)
        {
            ShowCursor();
            return;
        }

        // Returns when there is nothing to clear or the grace frame is still running.
        if (!_waitForRelease || Time.frameCount <= _closedFrame + 1)
            return;

        // Any held button keeps the wait on. It clears on the first frame with none of them down.
        foreach (string button in AttackButtons)
        {
            if (ZInput.GetButton(button))
                return;
        }

        _waitForRelease = false;
    }

    public static void Reset()
    {
        _waitForRelease = false;
        _closedFrame = -10;
    }

    public static void CancelAttack(Player player)
    {
        if (player == null)
            return;

        // Aborts the live attack and signals the animator. It then clears the current, previous
        // and queued attacks and the draw time so none of them resumes after the window.
        var attack = (Attack)CurrentAttack.GetValue(player);
        if (attack != null)
        {
            attack.Abort();
            attack.Stop();
            player.GetComponent<ZSyncAnimation>().SetTrigger("attack_abort");
        }

        CurrentAttack.SetValue(player, null);
        PreviousAttack.SetValue(player, null);
        PrimaryQueue.SetValue(player, 0f);
        SecondaryQueue.SetValue(player, 0f);
        DrawTime.SetValue(player, -1f);

        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        // Turns off the current weapon's draw animation flag, if the weapon names one.
        string draw = weapon?.m_shared.m_attack.m_drawAnimationState;
        if (!string.IsNullOrEmpty(draw))
            player.GetComponent<ZSyncAnimation>().SetBool(draw, false);

        AutoRun.SetValue(player, false);
        // Zeroes movement, every control flag, autorun and mouse look for this frame.
        player.SetControls(
            Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        player.SetMouseLook(Vector2.zero);
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class ControllerInputPatch
{
    static void Postfix(PlayerController __instance, ref bool __result)
    {
        if (ModalInput.BlockGameplay && __instance.GetComponent<Player>() == Player.m_localPlayer)
            __result = false;
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class PlayerInputPatch
{
    static void Postfix(Player __instance, ref bool __result)
    {
        if (ModalInput.BlockGameplay && __instance == Player.m_localPlayer)
            __result = false;
    }
}

[HarmonyPatch(typeof(Player), "SetControls")]
internal static class PlayerControlsPatch
{
    /// <summary>
    /// Attack and block flags are cleared during the release wait too. Movement, jump, crouch, run,
    /// autorun and dodge are cleared only while gameplay is blocked.
    /// </summary>
    static void Prefix(Player __instance,
        ref Vector3 movedir,
        ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool run,
        ref bool autoRun, ref bool dodge)
    {
        if (__instance != Player.m_localPlayer)
            return;

        if (ModalInput.BlocksAttacks)
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;

        if (!ModalInput.BlockGameplay)
            return;

        movedir = Vector3.zero;
        jump = crouch = run = autoRun = dodge = false;
    }
}

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class StartAttackPatch
{
    static bool Prefix(Humanoid __instance, ref bool __result)
    {
        // Other characters and unblocked frames run the original. Otherwise the original is
        // skipped and reports no attack.
        if (__instance != Player.m_localPlayer || !ModalInput.BlocksAttacks)
            return true;

        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ZInput), "IsMouseActive")]
internal static class MouseActivePatch
{
    static void Postfix(ref bool __result)
    {
        if (SelectorWindow.IsOpen)
            __result = true;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class CameraMouseCapturePatch
{
    /// <summary>
    /// While the window is open, this replaces the camera's mouse capture with showing the cursor.
    /// </summary>
    static bool Prefix()
    {
        if (!SelectorWindow.IsOpen)
            return true;

        ModalInput.ShowCursor();
        return false;
    }
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class MenuInputPatch
{
    static bool Prefix() => !ModalInput.BlockGameplay;
}
