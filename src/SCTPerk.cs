/*
 * Provides the shared base for a perk mod. PerkPlugin.Load takes the definition from the subclass,
 * binds the config entries, loads the icons and applies every Harmony patch found in the
 * subclass's assembly. Those patches then hook the game's upgrade manager: they add a scaling row
 * on Awake, supply the configured delta, decide when the perk is offered, raise choices below the
 * minimum rarity, and recompute the perk value as base plus accumulated deltas, capped. UI patches
 * rewrite the title, icon and value of choice lines and keep one extra stat line in the HUD. All
 * of this reads static state, so Load must run before any patch fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SCTCommon;
using UnityEngine;

namespace SCTPerks
{
    /// <summary>
    /// Socle d'une mod perk : ajoute un type de perk au catalogue de level up
    /// (TemporaryUpgradeScaling), avec un gain par rareté et un plafond configurables.
    /// Chaque perk fournit sa définition via <see cref="CreateDefinition"/> et ses effets via Harmony.
    /// </summary>
    public abstract class PerkPlugin : BasePlugin
    {
        /// <summary>
        /// Static, so it is shared by every subclass in this assembly. Load sets it and every patch
        /// below reads it.
        /// </summary>
        internal static PerkDefinition Definition;

        /// <summary>
        /// Holds keys only for rarities at or above Definition.MinRarity. GetDelta handles the
        /// missing keys.
        /// </summary>
        internal static readonly Dictionary<TemporaryUpgradeRarity, ConfigEntry<float>> Deltas = new Dictionary<TemporaryUpgradeRarity, ConfigEntry<float>>();

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> MaxValue;
        internal static ConfigEntry<bool> ShowInHud;

        internal static ConfigFile PerkConfig;
        internal static ManualLogSource PerkLog;

        /// <summary>
        /// Called first in Load. Every later step and every patch depends on its result.
        /// </summary>
        internal abstract PerkDefinition CreateDefinition();

        /// <summary>Identifiant de la perk (un par mod).</summary>
        public UpgradeType PerkType => Definition.Type;

        /// <summary>Nom affiché de la perk (pour les mods qui s'y intègrent, ex. Achievements).</summary>
        public string PerkName => Definition.Name.ToString();

        /// <summary>Hook pour les options spécifiques à la perk.</summary>
        protected virtual void BindConfig() { }

        public override void Load()
        {
            Definition = CreateDefinition();
            PerkConfig = Config;
            PerkLog = Log;

            // The French name is used in config descriptions, log lines and Safe labels.
            string fr = Definition.Name.Fr;

            Enabled = Config.Bind("Perk", "Enabled", true, "Ajoute la perk " + fr + " aux choix de level up.");
            // The default comes from the definition. A value of 0 disables the cap in both Cap and
            // IsCapped.
            MaxValue = Config.Bind("Perk", "MaxValue", Definition.DefaultMaxValue,
                "Plafond de la valeur cumulée (0 = pas de plafond). Plafond atteint : la perk n'est plus proposée.");
            // ShowInHud is bound only when FormatHud exists. Otherwise it stays null, and
            // PerkHudPatch returns on the FormatHud check before it reads it.
            if (Definition.FormatHud != null)
            {
                ShowInHud = Config.Bind("Perk", "ShowInHud", true,
                    "Affiche le bonus cumulé dans la liste des stats (à gauche de l'écran) dès que la perk est prise.");
            }

            // This array is indexed by each rarity's integer value, so its order (Common, Rare,
            // Epic, Legendary) must match the enum's values.
            float[] defaults = { Definition.CommonDelta, Definition.RareDelta, Definition.EpicDelta, Definition.LegendaryDelta };
            foreach (TemporaryUpgradeRarity rarity in Enum.GetValues(typeof(TemporaryUpgradeRarity)))
            {
                // For example, Discovery has MinRarity Epic, so only the Epic and Legendary
                // entries are bound, with defaults 1 and 2.
                if (rarity < Definition.MinRarity)
                {
                    continue;
                }
                Deltas[rarity] = Config.Bind("Rarete", rarity.ToString(), defaults[(int)rarity], "Gain par perk " + rarity + ".");
            }

            // Runs after the core entries exist, so subclass options can rely on Definition and
            // the other config values.
            BindConfig();
            // Refreshes the HUD line in game as soon as a setting changes, e.g. ShowInHud switched off.
            Config.SettingChanged += (sender, args) => PerkHudPatch.Refresh();

            // Icons are loaded before patching so that the patched UI can already find them.
            // PatchAll applies every patch class in the subclass's assembly, including the ones in
            // this file.
            PerkIcons.Load(GetType().Assembly, Log);
            new Harmony(Il2CppUtil.Guid(this)).PatchAll(GetType().Assembly);
            Log.LogInfo($"Perk {fr} chargée");
        }

        /// <summary>
        /// Rarities below the minimum are raised to it. For Discovery, Common becomes Epic and
        /// returns 1. A rarity without a bound entry returns 0.
        /// </summary>
        internal static float GetDelta(TemporaryUpgradeRarity rarity)
        {
            if (rarity < Definition.MinRarity)
            {
                rarity = Definition.MinRarity;
            }
            return Deltas.TryGetValue(rarity, out ConfigEntry<float> entry) ? entry.Value : 0f;
        }

        /// <summary>Applique le plafond personnalisé. Sans effet quand MaxValue vaut 0.</summary>
        internal static float Cap(float value)
        {
            // With MaxValue 4, a value of 5 becomes 4. With MaxValue 0, the value passes through
            // unchanged.
            return MaxValue.Value > 0 ? Mathf.Min(value, MaxValue.Value) : value;
        }

        /// <summary>
        /// The 0.0001 tolerance absorbs float drift in accumulated deltas. For example, 3.99995
        /// against a cap of 4 already counts as capped, so the perk stops being offered.
        /// </summary>
        internal static bool IsCapped => MaxValue.Value > 0 && Definition.GetValue() >= MaxValue.Value - 0.0001f;
    }

    /// <summary>Icônes propres à la perk, embarquées dans l'assembly.</summary>
    internal static class PerkIcons
    {
        /// <summary>
        /// Per-rarity sprites taken from icons/icon_&lt;rarity&gt;.png resources, with the rarity
        /// name in lower case.
        /// </summary>
        private static readonly Dictionary<TemporaryUpgradeRarity, Sprite> Sprites = new Dictionary<TemporaryUpgradeRarity, Sprite>();
        private static Sprite _default;

        /// <summary>
        /// Any exception is caught and logged. Sprites loaded before the failure stay usable, and
        /// Get falls back for the rest.
        /// </summary>
        public static void Load(Assembly assembly, ManualLogSource log)
        {
            try
            {
                _default = LoadSprite(assembly, "icons/icon.png");
                foreach (TemporaryUpgradeRarity rarity in Enum.GetValues(typeof(TemporaryUpgradeRarity)))
                {
                    Sprite sprite = LoadSprite(assembly, "icons/icon_" + rarity.ToString().ToLowerInvariant() + ".png");
                    if (sprite != null)
                    {
                        Sprites[rarity] = sprite;
                    }
                }
            }
            catch (Exception e)
            {
                log.LogWarning($"Icônes de perk non chargées ({e.Message}) : icône empruntée utilisée");
            }
        }

        /// <summary>
        /// The lookup order is the per-rarity sprite, then icons/icon.png, then the game's icon for
        /// Definition.IconSource at this rarity. It returns null if SpriteManager does not exist
        /// yet.
        /// </summary>
        public static Sprite Get(TemporaryUpgradeRarity rarity)
        {
            if (Sprites.TryGetValue(rarity, out Sprite sprite))
            {
                return sprite;
            }
            if (_default != null)
            {
                return _default;
            }
            return SpriteManager.Instance != null ? SpriteManager.Instance.GetTemporaryUpgradeIcon(PerkPlugin.Definition.IconSource, rarity) : null;
        }

        /// <summary>
        /// Returns null when the resource is not embedded, which lets callers skip that rarity.
        /// </summary>
        private static Sprite LoadSprite(Assembly assembly, string resource)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                Texture2D tex = PngLoader.LoadTexture(bytes);
                // HideAndDontSave keeps the texture and sprite out of scene saves and unused-asset
                // unloading, so they survive scene changes.
                tex.hideFlags = HideFlags.HideAndDontSave;
                // The rect spans the whole texture and the pivot is at its centre.
                Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
        }
    }

    /// <summary>Ajoute les stats spécifiques de la perk dans la HUD des statistiques du joueur.</summary>
    [HarmonyPatch(typeof(PlayerStatsHUD), nameof(PlayerStatsHUD.Refresh))]
    internal static class PerkHudPatch
    {
        /// <summary>
        /// One stat line per HUD. _hudId stores the HUD's instance ID, so a different HUD instance
        /// (for example after a scene reload) gets a fresh line.
        /// </summary>
        private static StatLineUI _line;
        private static int _hudId;

        private static void Postfix(PlayerStatsHUD __instance)
        {
            // As a postfix, this adds or updates the perk line after the game has refreshed its
            // own stats.
            Safe.Run("Perk " + PerkPlugin.Definition.Name.Fr + " stats", () => Refresh(__instance));
        }

        /// <summary>Rafraîchit la ligne en jeu à chaud (changement de config).</summary>
        internal static void Refresh()
        {
            // Called from Config.SettingChanged. It does nothing while no HUD instance exists.
            if (PlayerStatsHUD.Instance != null)
            {
                Safe.Run("Perk " + PerkPlugin.Definition.Name.Fr + " stats", () => Refresh(PlayerStatsHUD.Instance));
            }
        }

        private static void Refresh(PlayerStatsHUD hud)
        {
            PerkDefinition def = PerkPlugin.Definition;
            // bonus affiché seulement quand il y a quelque chose à montrer
            if (def.FormatHud == null || hud.playerStatPrefab == null)
            {
                return;
            }
            float value = def.GetValue();
            // The line shows only above the base value. For Discovery (base 0), a value of 1 shows
            // "+1", while a value of 0 hides the line.
            bool show = PerkPlugin.Enabled.Value && PerkPlugin.ShowInHud.Value && value > def.BaseValue + 0.0001f;

            int id = hud.GetInstanceID();
            // The line is created lazily, and only when it must be shown.
            if (_line == null || _hudId != id)
            {
                if (!show)
                {
                    return; // rien à montrer : ne pas créer de ligne pour rien
                }
                // Falls back to the HUD's own transform when it has no stats container.
                Transform container = hud.statsContainer != null ? hud.statsContainer : hud.transform;
                _line = UnityEngine.Object.Instantiate(hud.playerStatPrefab, container);
                _line.name = "PlayerStat_SCT_" + (int)def.Type;
                _hudId = id;
            }

            if (show)
            {
                // The HUD icon always uses the minimum-rarity sprite.
                _line.Set(PerkIcons.Get(def.MinRarity), def.FormatHud(value));
            }
            // Hiding an existing line, instead of destroying it, lets a later refresh show it
            // again.
            _line.SetVisible(show);
        }
    }

    /// <summary>Déclare la perk dans le catalogue de level up.</summary>
    [HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.Awake))]
    internal static class PerkRegisterPatch
    {
        private static void Postfix(TemporaryUpgradeManager __instance)
        {
            Safe.Run("Perk " + PerkPlugin.Definition.Name.Fr + " ajout", () => Register(__instance));
        }

        private static void Register(TemporaryUpgradeManager manager)
        {
            // This check prevents a duplicate row if Awake runs more than once on the same
            // manager.
            Il2CppSystem.Collections.Generic.List<TemporaryUpgradeScaling> table = manager._temporaryScalings;
            for (int i = 0; i < table.Count; i++)
            {
                if (table[i].upgradeType == PerkPlugin.Definition.Type)
                {
                    return;
                }
            }
            // The deltas and cap are copied from config once, at registration. PerkDeltaPatch
            // still reads the live config when deltas are computed.
            table.Add(new TemporaryUpgradeScaling
            {
                upgradeType = PerkPlugin.Definition.Type,
                commonDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Common),
                rareDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Rare),
                epicDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Epic),
                legendaryDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Legendary),
                maxValue = PerkPlugin.MaxValue.Value,
            });
        }
    }

    /// <summary>Valeur du delta tirée de la configuration.</summary>
    [HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.CalculateTemporaryDelta))]
    internal static class PerkDeltaPatch
    {
        /// <summary>
        /// Handles only this perk's type. Other types run the original method untouched.
        /// </summary>
        private static bool Prefix(UpgradeType upgradeType, TemporaryUpgradeRarity rarity, ref float __result)
        {
            if (upgradeType != PerkPlugin.Definition.Type)
            {
                return true;
            }
            float delta = 0;
            bool done = Safe.Prefix("Perk " + PerkPlugin.Definition.Name.Fr + " valeur", () =>
            {
                delta = PerkPlugin.GetDelta(rarity);
                return false;
            });
            // When Safe.Prefix returns false, the result is the configured delta and the original
            // is skipped. When it returns true, the original runs with __result untouched.
            if (!done)
            {
                __result = delta;
            }
            return done;
        }
    }

    /// <summary>Perk proposée seulement si activée, sous le plafond et hors mode Vanilla.</summary>
    [HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.IsTemporaryUpgradeTypeUnlocked))]
    internal static class PerkUnlockPatch
    {
        private static void Postfix(UpgradeType upgradeType, ref bool __result)
        {
            if (upgradeType == PerkPlugin.Definition.Type)
            {
                // Overrides the game's answer. Even if enabled, the perk is hidden once capped or
                // while Vanilla mode is active.
                __result = PerkPlugin.Enabled.Value && !PerkPlugin.IsCapped && !Vanilla.Active;
            }
        }
    }

    /// <summary>
    /// Rareté minimale : un choix de la perk tiré sous la rareté minimale y est remonté,
    /// avec le delta et la valeur résultante correspondants.
    /// </summary>
    [HarmonyPatch(typeof(TemporaryUpgradeManager), nameof(TemporaryUpgradeManager.CreateChoice))]
    internal static class PerkMinRarityPatch
    {
        private static void Postfix(ref TemporaryUpgradeChoice __result)
        {
            // Choices of another type, or already at the minimum rarity, are left as drawn.
            if (__result.upgradeType != PerkPlugin.Definition.Type || __result.rarity >= PerkPlugin.Definition.MinRarity)
            {
                return;
            }
            // For example, a Discovery choice drawn as Rare becomes Epic with delta 1. With a base
            // of 2 its result is 3, still under the default cap of 4.
            __result.rarity = PerkPlugin.Definition.MinRarity;
            __result.delta = PerkPlugin.GetDelta(PerkPlugin.Definition.MinRarity);
            __result.resultValue = PerkPlugin.Cap(__result.baseValue + __result.delta);
        }
    }

    /// <summary>
    /// Valeur de la perk : valeur de base plus les deltas cumulés, bornée au plafond ;
    /// valeur de base seule en mode Vanilla.
    /// </summary>
    [HarmonyPatch(typeof(UpgradeManager), nameof(UpgradeManager.GetValue))]
    internal static class PerkValuePatch
    {
        private static void Postfix(UpgradeType type, ref float __result)
        {
            if (type != PerkPlugin.Definition.Type)
            {
                return;
            }
            if (Vanilla.Active)
            {
                __result = PerkPlugin.Definition.BaseValue;
                return;
            }
            float added = 0;
            if (TemporaryUpgradeManager.Instance != null)
            {
                // This is the amount the manager adds on top of zero for this type. Negative
                // results are clamped to 0, and anything up to 0.01 counts as nothing.
                added = Mathf.Max(0, TemporaryUpgradeManager.Instance.ApplyToValue(type, 0));
                if (added <= 0.01f)
                {
                    added = 0;
                }
            }
            // For example, two Epic Discovery picks give 1 + 1 = 2, plus base 0, for a value of 2.
            // A third Legendary pick would give 4, capped at 4.
            __result = PerkPlugin.Cap(PerkPlugin.Definition.BaseValue + added);
        }
    }

    /// <summary>Titre et valeur des choix de la perk, valeurs bornées au plafond.</summary>
    [HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), nameof(TemporaryUpgradeChoiceLine.RefreshLocalizedTexts))]
    internal static class PerkTitlePatch
    {
        private static void Postfix(TemporaryUpgradeChoiceLine __instance)
        {
            TemporaryUpgradeChoice choice = __instance.choice;
            if (choice.upgradeType != PerkPlugin.Definition.Type)
            {
                return;
            }
            if (__instance.titleText != null)
            {
                __instance.titleText.text = PerkPlugin.Definition.Name.ToString();
            }
            if (__instance.valueText != null)
            {
                __instance.valueText.text = FormatCapped(choice);
            }
        }

        internal static string FormatCapped(TemporaryUpgradeChoice choice)
        {
            // The result is capped before formatting. A base of 3 plus a Legendary delta of 2
            // displays as "+3 -> +4" under the cap of 4.
            choice.resultValue = PerkPlugin.Cap(choice.resultValue);
            return PerkPlugin.Definition.FormatChoice(choice);
        }
    }

    /// <summary>
    /// On Init, sets the icon for the choice's rarity and the capped value text. The title is
    /// handled by PerkTitlePatch.
    /// </summary>
    [HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), nameof(TemporaryUpgradeChoiceLine.Init))]
    internal static class PerkLinePatch
    {
        private static void Postfix(TemporaryUpgradeChoiceLine __instance)
        {
            TemporaryUpgradeChoice choice = __instance.choice;
            if (choice.upgradeType != PerkPlugin.Definition.Type)
            {
                return;
            }
            if (__instance.upgradeIcon != null)
            {
                __instance.upgradeIcon.sprite = PerkIcons.Get(choice.rarity);
            }
            if (__instance.valueText != null)
            {
                __instance.valueText.text = PerkTitlePatch.FormatCapped(choice);
            }
        }
    }
}
