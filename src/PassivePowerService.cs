/*
 * Makes guardian powers passive by keeping their status effects on the local player with a ttl of
 * zero, and undoes that on request. Select changes the chosen power while keeping the cooldown.
 * Reconcile compares the active catalog effects with the powers the mode wants, removes unwanted
 * or foreign instances and adds missing ones. Restore puts back the saved ttl of each effect it
 * added and removes it. A per-player table records which instances this code created, so both can
 * tell them apart from effects the game started.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Sydabex.ForsakenPowerHotbar;

public static class PassivePowerService
{
    /// <summary>
    /// The ConditionalWeakTable keys on the Player without keeping it alive. Each dictionary maps
    /// an effect's name hash to the instance added here and its ttl at that moment.
    /// </summary>
    static readonly ConditionalWeakTable<Player, Dictionary<int, OwnedEffect>> OwnedEffects =
        new ConditionalWeakTable<Player, Dictionary<int, OwnedEffect>>();

    public static bool IsUnlocked(Player player, PowerDefinition power) =>
        VanillaPowerAvailability.IsAvailable(player, power);

    public static bool Select(Player player, string powerId)
    {
        if (player == null || player != Player.m_localPlayer ||
            Plugin.Settings == null || !Plugin.Settings.Enabled.Value)
        {
            return false;
        }

        PowerDefinition power = PowerCatalog.Find(powerId);
        if (power == null)
        {
            Plugin.Log.LogWarning($"Rejected unknown guardian power selection: {powerId ?? "<null>"}");
            return false;
        }

        if (!IsUnlocked(player, power))
        {
            Plugin.Log.LogWarning($"Rejected locked guardian power selection: {power.Id}");
            return false;
        }

        // Throws before SetGuardianPower if the effect is absent from ObjectDB.
        RequireTemplate(power);
        // Whatever SetGuardianPower does to the cooldown, the finally block restores the earlier
        // value, even if the call throws.
        float originalCooldown = player.m_guardianPowerCooldown;
        try
        {
            player.SetGuardianPower(power.Id);
        }
        finally
        {
            player.m_guardianPowerCooldown = originalCooldown;
        }
        return true;
    }

    public static void Reconcile(Player player)
    {
        if (player == null || player != Player.m_localPlayer)
            return;

        if (Plugin.Settings == null)
            return;

        // When the mod is disabled or in Vanilla mode, everything is handed back to the game.
        if (!Plugin.Settings.Enabled.Value ||
            Plugin.Settings.Mode.Value == PowerMode.Vanilla)
        {
            Restore(player);
            return;
        }

        List<PowerDefinition> desired =
            GetDesiredPowers(player, Plugin.Settings.Mode.Value);
        var desiredIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (PowerDefinition power in desired)
            desiredIds.Add(power.Id);

        SEMan sem = player.GetSEMan();
        Dictionary<int, OwnedEffect> owned = GetOwnedEffects(player);

        // Loops over a copy so that removals inside the loop do not change the sequence being
        // enumerated.
        foreach (StatusEffect active in sem.GetStatusEffects().ToArray())
        {
            if (!IsCatalogPower(active))
                continue;

            int hash = active.NameHash();
            // Catalog effects the mode does not want are removed whoever added them, for example
            // the old power after a switch in One mode.
            if (!desiredIds.Contains(active.name))
            {
                sem.RemoveStatusEffect(hash, true);
                owned.Remove(hash);
                continue;
            }

            // A wanted effect is kept only if it is the exact instance recorded here. One started
            // elsewhere is removed here and re-added below as an owned instance.
            if (owned.TryGetValue(hash, out OwnedEffect effect) &&
                ReferenceEquals(effect.Instance, active))
            {
                active.m_ttl = 0f;
            }
            else
            {
                sem.RemoveStatusEffect(hash, true);
                owned.Remove(hash);
            }
        }

        foreach (PowerDefinition power in desired)
        {
            StatusEffect template = RequireTemplate(power);
            int hash = template.NameHash();
            StatusEffect activeInstance = sem.GetStatusEffect(hash);
            if (activeInstance == null)
            {
                // Adds the effect from the ObjectDB template, then fetches the live instance and
                // records its starting ttl before it is zeroed.
                sem.AddStatusEffect(template, false, 0, 0f);
                activeInstance = sem.GetStatusEffect(hash);
                if (activeInstance == null)
                {
                    throw new InvalidOperationException(
                        $"Valheim rejected guardian power status effect '{power.Id}'.");
                }
                owned[hash] = new OwnedEffect(activeInstance, activeInstance.m_ttl);
            }
            else if (!owned.TryGetValue(hash, out OwnedEffect effect) ||
                     !ReferenceEquals(effect.Instance, activeInstance))
            {
                throw new InvalidOperationException(
                    $"Guardian power status effect '{power.Id}' was not created by this plugin.");
            }

            activeInstance.m_ttl = 0f;
        }
    }

    public static void Restore(Player player)
    {
        if (player == null || player != Player.m_localPlayer)
            return;

        if (!OwnedEffects.TryGetValue(player, out Dictionary<int, OwnedEffect> owned))
            return;

        SEMan sem = player.GetSEMan();
        foreach (KeyValuePair<int, OwnedEffect> entry in owned)
        {
            StatusEffect effect = sem.GetStatusEffect(entry.Key);
            // Skips entries whose effect is gone or has been replaced, so instances this code did
            // not add are untouched.
            if (!ReferenceEquals(effect, entry.Value.Instance))
                continue;

            effect.m_ttl = entry.Value.OriginalTtl;
            sem.RemoveStatusEffect(effect, true);
        }

        // Dropping the table means the next Reconcile starts with no owned effects.
        owned.Clear();
        OwnedEffects.Remove(player);
    }

    public static float GetCooldown(Player player) =>
        player == null ? 0f : player.m_guardianPowerCooldown;

    /// <summary>
    /// One yields the player's current power if it is unlocked, else nothing. All yields every
    /// unlocked power in catalog order. Vanilla yields an empty list.
    /// </summary>
    static List<PowerDefinition> GetDesiredPowers(Player player, PowerMode mode)
    {
        var powers = new List<PowerDefinition>();
        switch (mode)
        {
            case PowerMode.One:
                PowerDefinition selected = PowerCatalog.Find(player.GetGuardianPowerName());
                if (selected != null && IsUnlocked(player, selected))
                    powers.Add(selected);
                break;
            case PowerMode.All:
                foreach (PowerDefinition power in PowerCatalog.All)
                {
                    if (IsUnlocked(player, power))
                        powers.Add(power);
                }
                break;
            case PowerMode.Vanilla:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown power mode.");
        }
        return powers;
    }

    static Dictionary<int, OwnedEffect> GetOwnedEffects(Player player)
    {
        if (OwnedEffects.TryGetValue(player, out Dictionary<int, OwnedEffect> owned))
            return owned;

        owned = new Dictionary<int, OwnedEffect>();
        OwnedEffects.Add(player, owned);
        return owned;
    }

    /// <summary>
    /// Linear search by exact name. Throws when ObjectDB is not loaded or lacks the effect.
    /// </summary>
    static StatusEffect RequireTemplate(PowerDefinition power)
    {
        if (ObjectDB.instance == null)
            throw new InvalidOperationException("ObjectDB is unavailable while reconciling guardian powers.");

        foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
        {
            if (effect != null && string.Equals(effect.name, power.Id, StringComparison.Ordinal))
                return effect;
        }

        throw new InvalidOperationException(
            $"Valheim status effect '{power.Id}' is missing from ObjectDB.");
    }

    static bool IsCatalogPower(StatusEffect effect) =>
        effect != null && PowerCatalog.Find(effect.name) != null;

    sealed class OwnedEffect
    {
        public StatusEffect Instance { get; }
        public float OriginalTtl { get; }

        public OwnedEffect(StatusEffect instance, float originalTtl)
        {
            Instance = instance;
            OriginalTtl = originalTtl;
        }
    }
}
