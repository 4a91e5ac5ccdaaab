/*
 * Defines the seven guardian powers the mod manages and the Harmony patches that connect the
 * game's power handling to PassivePowerService. Each definition pairs an ObjectDB status effect
 * name with display text, a defeat key and a trophy name. Reconcile runs after every local
 * SetGuardianPower and OnSpawned. StartGuardianPower is refused while input is blocked, or when
 * the mod is enabled outside Vanilla mode, and in that case the power HUD is also emptied.
 */
using System;
using System.Collections.Generic;

namespace Sydabex.ForsakenPowerHotbar;

public sealed class PowerDefinition
{
    public string Id { get; }
    public string Name { get; }
    public string ShortDescription { get; }
    /// <summary>
    /// Computed on each read from the ObjectDB template, so it is the game's tooltip text rather
    /// than a stored string.
    /// </summary>
    public string Description => PowerText.Description(PowerText.Template(Id));
    public string DefeatedKey { get; }
    public string Trophy { get; }

    public PowerDefinition(string id, string name, string shortDescription,
        string defeatedKey, string trophy)
    {
        Id = id;
        Name = name;
        ShortDescription = shortDescription;
        DefeatedKey = defeatedKey;
        Trophy = trophy;
    }
}

public static class PowerCatalog
{
    static readonly IReadOnlyList<PowerDefinition> Powers = Array.AsReadOnly(new[]
    {
        new PowerDefinition("GP_Eikthyr", "Eikthyr", "Less run, jump and swim stamina.", "defeated_eikthyr", "TrophyEikthyr"),
        new PowerDefinition("GP_TheElder", "The Elder", "Faster chopping, mining and health regen.", "defeated_gdking", "TrophyTheElder"),
        new PowerDefinition("GP_Bonemass", "Bonemass", "Physical resistance and improved blocking.", "defeated_bonemass", "TrophyBonemass"),
        new PowerDefinition("GP_Moder", "Moder", "Tailwind, carry, speed and frost resistance.", "defeated_dragon", "TrophyDragonQueen"),
        new PowerDefinition("GP_Yagluth", "Yagluth", "Lightning resistance, farming and damage.", "defeated_goblinking", "TrophyGoblinKing"),
        new PowerDefinition("GP_Queen", "The Queen", "Eitr regen, free sneaking and poison resistance.", "defeated_queen", "TrophySeekerQueen"),
        new PowerDefinition("GP_Fader", "Fader", "Adrenaline gain, stagger and fire resistance.", "defeated_fader", "TrophyFader")
    });

    public static IReadOnlyList<PowerDefinition> All => Powers;

    /// <summary>
    /// Exact, case-sensitive match on Id. Null or empty yields null, and so does "gp_eikthyr".
    /// </summary>
    internal static PowerDefinition Find(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        for (int i = 0; i < Powers.Count; i++)
            if (string.Equals(Powers[i].Id, id, StringComparison.Ordinal))
                return Powers[i];
        return null;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "SetGuardianPower")]
internal static class SetGuardianPowerPatch
{
    [HarmonyLib.HarmonyPostfix]
    static void Postfix(Player __instance)
    {
        // Reconciling right after a power change lets One mode swap the passive effect without
        // waiting for the half-second timer.
        if (__instance == Player.m_localPlayer)
            PassivePowerService.Reconcile(__instance);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class PlayerSpawnedPatch
{
    [HarmonyLib.HarmonyPostfix]
    static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            PassivePowerService.Reconcile(__instance);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "StartGuardianPower")]
internal static class StartGuardianPowerPatch
{
    [HarmonyLib.HarmonyPrefix]
    static bool Prefix(Player __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer)
            return true;
        // Blocking is checked first, so even Vanilla mode cannot use a power while the selector is
        // open.
        if (ModalInput.BlockGameplay)
        {
            __result = false;
            return false;
        }

        ModSettings settings = Plugin.Settings;
        if (settings == null || !settings.Enabled.Value || settings.Mode.Value == PowerMode.Vanilla)
            return true;

        // Reports failure and skips the original, so in passive modes the game's activation never
        // runs.
        __result = false;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Player), "GetGuardianPowerHUD")]
internal static class GuardianPowerHudPatch
{
    [HarmonyLib.HarmonyPrefix]
    static bool Prefix(Player __instance, ref StatusEffect se, ref float cooldown)
    {
        if (__instance != Player.m_localPlayer)
            return true;

        ModSettings settings = Plugin.Settings;
        if (settings == null || !settings.Enabled.Value || settings.Mode.Value == PowerMode.Vanilla)
            return true;

        // With the original skipped, the HUD gets no effect and a zero cooldown in passive modes.
        se = null;
        cooldown = 0f;
        return false;
    }
}
