using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SCTPerks.Discovery
{
    /// <summary>
    /// Découverte : chaque case cassée révèle le minerai des rangées suivantes, dans la
    /// direction du forage (une rangée de plus par niveau de la perk).
    /// </summary>
    [BepInPlugin("sct.perk.discovery", "SCT Perk - Découverte", "2.0.0")]
    public class DiscoveryPerk : PerkPlugin
    {
        internal override PerkDefinition CreateDefinition()
        {
            return new PerkDefinition
            {
                Type = (UpgradeType)101,
                Name = Text.Of("Découverte", "Discovery"),
                IconSource = UpgradeType.RangeReveal,
                BaseValue = 0,
                MinRarity = TemporaryUpgradeRarity.Epic,
                EpicDelta = 1,
                LegendaryDelta = 2,
                DefaultMaxValue = 4,
                FormatHud = v => "+" + Mathf.RoundToInt(v),
                FormatChoice = c => "+" + Mathf.RoundToInt(c.baseValue) + " -> +" + Mathf.RoundToInt(c.resultValue) + " " + Text.Pick("rangée(s)", "row(s)"),
            };
        }
    }

    /// <summary>
    /// Quand une case est cassée, révèle le minerai sur trois cases de large dans les
    /// rangées situées au-delà de la suivante, autant de rangées que la valeur de la perk.
    /// </summary>
    [HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
    internal static class DiscoveryPatch
    {
        private static void Prefix(BlockManager __instance, Vector3Int position, Driller driller, out HitState __state)
        {
            __state = HitState.Capture(__instance, position, driller);
        }

        private static void Postfix(BlockManager __instance, Vector3Int position, Vector2 hitDirection, HitState __state)
        {
            if (!__state.BrokeTile(__instance, position))
            {
                return;
            }
            // Rounds the float perk value to a whole row count; 0 or less reveals nothing.
            int rows = Mathf.RoundToInt(DiscoveryPerk.Definition.GetValue());
            if (rows <= 0)
            {
                return;
            }
            Vector3Int forward = Mining.Forward(hitDirection);
            Vector3Int lateral = Mining.Side(forward);
            // Starts at step 2, skipping the row right after the broken tile: with value 2 the
            // rows at 2 and 3 tiles ahead are revealed.
            for (int step = 2; step <= rows + 1; step++)
            {
                // Covers three tiles across, the centre line and one on each side.
                for (int side = -1; side <= 1; side++)
                {
                    Mining.RevealOre(__instance, position + forward * step + lateral * side);
                }
            }
        }
    }
}
