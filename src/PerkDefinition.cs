using System;
using SCTCommon;

namespace SCTPerks
{
    /// <summary>
    /// Définition d'une perk : son type, son nom, l'icône du jeu empruntée, sa valeur de base,
    /// son gain par rareté, son plafond par défaut et ses formats d'affichage.
    /// </summary>
    internal class PerkDefinition
    {
        internal UpgradeType Type;
        internal UpgradeType IconSource;
        internal Text Name;
        internal float BaseValue;
        internal float CommonDelta;
        internal float RareDelta;
        internal float EpicDelta;
        internal float LegendaryDelta;
        internal float DefaultMaxValue;
        internal TemporaryUpgradeRarity MinRarity;
        /// <summary>Texte de la ligne de stats ; null : pas de ligne dans la HUD.</summary>
        internal Func<float, string> FormatHud;
        internal Func<TemporaryUpgradeChoice, string> FormatChoice;

        /// <summary>Valeur en jeu de la perk (calculée par PerkValuePatch), ou BaseValue tant qu'il n'y a pas d'UpgradeManager.</summary>
        internal float GetValue()
        {
            return UpgradeManager.Instance != null ? UpgradeManager.Instance.GetValue(Type) : BaseValue;
        }
    }
}
