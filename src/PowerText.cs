/*
 * Builds plain-text power descriptions for the selector from status effect tooltips. Template
 * looks up an effect by its stable name hash and logs each missing id only once. Description
 * localizes each tooltip line, strips rich-text tags and joins the lines with a dot separator.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Sydabex.ForsakenPowerHotbar;

internal static class PowerText
{
    static readonly Regex RichText = new Regex("<[^>]+>", RegexOptions.Compiled);
    static readonly HashSet<string> MissingTemplates =
        new HashSet<string>(StringComparer.Ordinal);

    internal static StatusEffect Template(string id)
    {
        StatusEffect effect = ObjectDB.instance == null ? null :
            ObjectDB.instance.GetStatusEffect(id.GetStableHashCode());
        if (effect == null && MissingTemplates.Add(id))
            Plugin.Log.LogError($"Cannot display missing guardian power effect '{id}'.");
        return effect;
    }

    internal static string Description(StatusEffect effect)
    {
        if (effect == null)
            return "Effect details unavailable.";

        var segments = new List<string>();
        foreach (string raw in effect.GetTooltipString().Split('\n'))
        {
            string trimmed = raw.Trim();
            // Drops blank lines and lines that start with the ttl token.
            if (trimmed.Length == 0 || trimmed.StartsWith("$se_ttl:", StringComparison.Ordinal))
                continue;

            string localized = Localization.instance.Localize(trimmed);
            // Tags are removed after localization, so "<color=yellow>+10</color>" becomes "+10".
            segments.Add(RichText.Replace(localized, string.Empty));
        }
        return string.Join(" · ", segments);
    }

    internal static string SelectedDetails(Player player)
    {
        PowerDefinition power = player == null ? null : PowerCatalog.Find(player.GetGuardianPowerName());
        if (power == null)
            return "Select a power to see its full effects.";

        // Prefers the live effect on the player and falls back to the ObjectDB template when the
        // power is not active.
        StatusEffect active = player.GetSEMan().GetStatusEffect(power.Id.GetStableHashCode());
        return Description(active == null ? Template(power.Id) : active);
    }
}
