/*
 * Runs the DiscoveryPerk plugin against the game classes in stubs/. A shared fixture loads the
 * plugin once, with MaxValue set to 5 in its config file. Each test starts its own run with
 * NewRun, whose Awake makes that run the current TemporaryUpgradeManager. Helpers change a config
 * entry, Vanilla mode or the console only while one action runs, and always restore them. They
 * must, because the plugin's config, TemporaryUpgradeManager.Instance, the UI culture and the
 * manager singletons are static and shared by every test, and xUnit runs the tests of one class
 * one after another.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using SCTCommon;
using SCTPerks.Discovery;
using UnityEngine;
using Xunit;
using static TemporaryUpgradeRarity;

namespace SCTPerks.Tests
{
    /// <summary>Loads the real plugin once, as BepInEx does, over the stand-in game.</summary>
    public sealed class PluginFixture
    {
        public readonly DiscoveryPerk Perk;
        public readonly string LoadLog;

        public PluginFixture()
        {
            // BasePlugin here reads the file in its constructor, so the file must exist before
            // DiscoveryPerk is created; only MaxValue is set, so every other entry keeps its
            // default.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/sct.perk.discovery.cfg", "[Perk]\nMaxValue = 5\n");
            Perk = new DiscoveryPerk();
            // Load's log lines go to the console, so they are captured here for the load test.
            LoadLog = DiscoveryTests.Capture(Perk.Load);
            UpgradeManager.Instance = new UpgradeManager();
            SpriteManager.Instance = new SpriteManager();
        }
    }

    public class DiscoveryTests : IClassFixture<PluginFixture>
    {
        /// <summary>
        /// This is the perk's type, a number the enum has no name for; the last test checks that
        /// PerkType equals it.
        /// </summary>
        private static readonly UpgradeType DiscoveryType = (UpgradeType)101;
        private readonly DiscoveryPerk _perk;
        private readonly string _loadLog;

        public DiscoveryTests(PluginFixture plugin)
        {
            _perk = plugin.Perk;
            _loadLog = plugin.LoadLog;
        }

        /// <summary>
        /// Console.Out is restored in finally, so an action that throws cannot leave the console
        /// redirected.
        /// </summary>
        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>A new game run (TemporaryUpgradeManager.Awake) where the given Discovery choices were taken.</summary>
        private static TemporaryUpgradeManager NewRun(params TemporaryUpgradeRarity[] taken)
        {
            var run = new TemporaryUpgradeManager();
            run.Awake();
            foreach (TemporaryUpgradeRarity rarity in taken)
            {
                run.SelectChoice(run.CreateChoice(DiscoveryType, rarity));
            }
            return run;
        }

        /// <summary>
        /// Setting Value raises SettingChanged, so handlers see both the new value and its restore;
        /// the old value comes back even when an assertion throws.
        /// </summary>
        private static void With<T>(ConfigEntry<T> entry, T value, Action test)
        {
            T old = entry.Value;
            entry.Value = value;
            try
            {
                test();
            }
            finally
            {
                entry.Value = old;
            }
        }

        private static void InVanilla(Action test)
        {
            Vanilla.Active = true;
            try
            {
                test();
            }
            finally
            {
                Vanilla.Active = false;
            }
        }

        private static TemporaryUpgradeChoiceLine ShowChoice(TemporaryUpgradeChoice choice, string culture)
        {
            // Text.Pick reads CurrentUICulture, so the culture is set before the line fills its
            // texts; it stays set after the call.
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            var line = new TemporaryUpgradeChoiceLine();
            line.Init(choice);
            line.RefreshLocalizedTexts();
            return line;
        }

        /// <summary>
        /// The game's RangeReveal icon at this rarity, which the perk's lines are compared with by
        /// reference.
        /// </summary>
        private static Sprite GameIcon(TemporaryUpgradeRarity rarity) => SpriteManager.Instance.GetTemporaryUpgradeIcon(UpgradeType.RangeReveal, rarity);

        [Fact]
        public void Load_BindsConfigFromFileAndDefaults_AndLogs()
        {
            Assert.Contains("Perk Découverte chargée", _loadLog);
            Assert.True(PerkPlugin.Enabled.Value);
            Assert.True(PerkPlugin.ShowInHud.Value);
            Assert.Equal((4f, 5f), (PerkPlugin.MaxValue.DefaultValue, PerkPlugin.MaxValue.Value));
            Assert.Equal(1f, PerkPlugin.Deltas[Epic].Value);
            Assert.Equal(2f, PerkPlugin.Deltas[Legendary].Value);
            // Only the Epic and Legendary deltas are bound; Common and Rare offers are raised to
            // Epic, so they have no keys of their own.
            Assert.False(_perk.Config.ContainsKey(new ConfigDefinition("Rarete", "Common")));
            Assert.False(_perk.Config.ContainsKey(new ConfigDefinition("Rarete", "Rare")));
        }

        [Fact]
        public void Awake_AddsTheScalingOnce()
        {
            TemporaryUpgradeManager run = NewRun();
            run.Awake();
            TemporaryUpgradeScaling scaling = Assert.Single(run._temporaryScalings, s => s.upgradeType == DiscoveryType);
            // Common and Rare carry Epic's delta of 1, and maxValue is the 5 from the fixture's
            // file, not the default 4; the second Awake adds no second entry.
            Assert.Equal(new[] { 1f, 1f, 1f, 2f, 5f }, new[] { scaling.commonDelta, scaling.rareDelta, scaling.epicDelta, scaling.legendaryDelta, scaling.maxValue });
        }

        [Fact]
        public void Offer_OnlyWhileEnabledUnderTheCapAndNotVanilla()
        {
            TemporaryUpgradeManager run = NewRun();
            Assert.True(run.IsTemporaryUpgradeTypeUnlocked(DiscoveryType));
            With(PerkPlugin.Enabled, false, () => Assert.False(run.IsTemporaryUpgradeTypeUnlocked(DiscoveryType)));
            InVanilla(() => Assert.False(run.IsTemporaryUpgradeTypeUnlocked(DiscoveryType)));

            // Deltas of 2 + 2 + 1 reach the cap of 5, so the perk is no longer offered; a cap of 0
            // means no cap.
            run = NewRun(Legendary, Legendary, Epic);
            Assert.False(run.IsTemporaryUpgradeTypeUnlocked(DiscoveryType));
            With(PerkPlugin.MaxValue, 0f, () => Assert.True(run.IsTemporaryUpgradeTypeUnlocked(DiscoveryType)));
        }

        [Fact]
        public void Choice_RaisesLowRaritiesToEpicAndCapsTheResult()
        {
            TemporaryUpgradeChoice common = NewRun().CreateChoice(DiscoveryType, Common);
            // The result is base 0 plus Epic's delta 1, which gives 1.
            Assert.Equal((Epic, 1f, 1f), (common.rarity, common.delta, common.resultValue));
            TemporaryUpgradeChoice legendary = NewRun().CreateChoice(DiscoveryType, Legendary);
            Assert.Equal((Legendary, 2f), (legendary.rarity, legendary.delta));

            TemporaryUpgradeManager run = NewRun(Legendary, Legendary);
            // Two Legendaries give a value of 4, and 4 + 2 = 6 is capped to 5; with the cap at
            // 4.5, 4 + 1 = 5 is capped to 4.5.
            Assert.Equal(5f, run.CreateChoice(DiscoveryType, Legendary).resultValue);
            With(PerkPlugin.MaxValue, 4.5f, () => Assert.Equal(4.5f, run.CreateChoice(DiscoveryType, Common).resultValue));
        }

        [Fact]
        public void ChoiceLine_ShowsTitleCappedValueAndIcon()
        {
            TemporaryUpgradeChoice choice = NewRun(Legendary).CreateChoice(DiscoveryType, Legendary);
            TemporaryUpgradeChoiceLine line = ShowChoice(choice, "en-US");
            // After one Legendary the value is 2; adding 2 gives 4, shown as delta -> result.
            Assert.Equal(("Discovery", "+2 -> +4 row(s)"), (line.titleText.text, line.valueText.text));
            Assert.Same(GameIcon(Legendary), line.upgradeIcon.sprite);

            line = ShowChoice(choice, "fr-FR");
            Assert.Equal(("Découverte", "+2 -> +4 rangée(s)"), (line.titleText.text, line.valueText.text));

            // The shown result changes to 3 with no new choice, so the text is built from the
            // current cap, not from the result of 4 stored in the choice.
            With(PerkPlugin.MaxValue, 3f, () => Assert.Equal("+2 -> +3 rangée(s)", ShowChoice(choice, "fr-FR").valueText.text));
        }

        [Fact]
        public void Value_IsBasePlusDeltasTaken_Capped_BaseInVanilla()
        {
            NewRun(Common, Legendary);
            // Common counts as Epic, so 1 + 2 = 3; in Vanilla mode the value falls back to the
            // base of 0.
            Assert.Equal(3f, UpgradeManager.Instance.GetValue(DiscoveryType));
            With(PerkPlugin.MaxValue, 2f, () => Assert.Equal(2f, UpgradeManager.Instance.GetValue(DiscoveryType)));
            InVanilla(() => Assert.Equal(0f, UpgradeManager.Instance.GetValue(DiscoveryType)));

            NewRun(Legendary, Legendary, Legendary);
            Assert.Equal(5f, UpgradeManager.Instance.GetValue(DiscoveryType));
            // Three Legendaries give 6, which is capped to 5; with a cap of 0 the full 6 is
            // returned.
            With(PerkPlugin.MaxValue, 0f, () => Assert.Equal(6f, UpgradeManager.Instance.GetValue(DiscoveryType)));
        }

        [Fact]
        public void Hud_AddsTheLineOnceTaken_HidesItOnConfigChange()
        {
            var hud = PlayerStatsHUD.Instance = new PlayerStatsHUD { playerStatPrefab = new StatLineUI(), statsContainer = new Transform() };
            NewRun();
            hud.Refresh();
            // No Discovery has been taken yet, so Refresh adds no line.
            Assert.Empty(hud.statsContainer.children);

            NewRun(Epic);
            hud.Refresh();
            StatLineUI line = Assert.IsType<StatLineUI>(Assert.Single(hud.statsContainer.children));
            Assert.Equal(("+1", true), (line.text, line.visible));
            // One Epic gives a value of 1, shown as +1 with the game's Epic icon; turning
            // ShowInHud or Enabled off hides this same line with no Refresh call, and restoring
            // the setting shows it again.
            Assert.Same(GameIcon(Epic), line.icon);

            With(PerkPlugin.ShowInHud, false, () => Assert.False(line.visible));
            Assert.True(line.visible);
            With(PerkPlugin.Enabled, false, () => Assert.False(line.visible));
        }

        [Fact]
        public void BrokenTile_RevealsOreInRowsTwoToNPlusOne_ThreeWide()
        {
            var origin = new Vector3Int(0, 0, 0);
            var blocks = new BlockManager();
            (int, int)[] Hit(float x, float y, int amount, Driller driller)
            {
                blocks.ModifyTileDurability(origin, amount, new Vector2(x, y), driller);
                return blocks.tiles.Where(t => t.Value.oreRevealed).Select(t => (t.Key.x, t.Key.y)).OrderBy(c => c).ToArray();
            }
            void NewGrid()
            {
                blocks = new BlockManager();
                for (int x = -4; x <= 4; x++)
                {
                    for (int y = -4; y <= 4; y++)
                    {
                        blocks.tiles[new Vector3Int(x, y, 0)] = new Tile { durability = 2, hasOre = true };
                    }
                }
            }

            // Two Epics give a value of 2, so rows 2 to 3 ahead of the hit are revealed, three
            // cells wide; every cell has ore and durability 2.
            NewRun(Epic, Epic);
            NewGrid();
            // Durability 2 minus 1 leaves the tile standing, so nothing is revealed.
            Assert.Empty(Hit(1, 0, 1, new Driller()));
            // The second hit breaks the tile; |1| >= |0.3| makes +x the forward axis, giving x =
            // 2..3 and y = -1..1.
            Assert.Equal(new[] { (2, -1), (2, 0), (2, 1), (3, -1), (3, 0), (3, 1) }, Hit(1, 0.3f, 1, new Driller()));
            NewGrid();
            (int, int)[] down = { (-1, -3), (-1, -2), (0, -3), (0, -2), (1, -3), (1, -2) };
            // Here |0.2| < |0.9|, so forward is (0,-1) and the side axis is x, giving y = -2..-3
            // and x = -1..1.
            Assert.Equal(down, Hit(0.2f, -0.9f, 2, new Driller()));
            // The origin tile is already gone, so this hit breaks nothing and the same cells stay
            // revealed.
            Assert.Equal(down, Hit(1, 0, 2, new Driller()));
            NewGrid();
            // A tile broken without a Driller reveals nothing.
            Assert.Empty(Hit(1, 0, 2, null));

            NewRun();
            NewGrid();
            // A value of 0 leaves no rows to reveal.
            Assert.Empty(Hit(1, 0, 2, new Driller()));
        }

        [Fact]
        public void Icons_OwnPerRarity_ThenGeneric_ThenTheGames_BadPngWarns()
        {
            TemporaryUpgradeChoiceLine Line(TemporaryUpgradeRarity rarity) => ShowChoice(NewRun().CreateChoice(DiscoveryType, rarity), "en-US");

            Assert.Same(GameIcon(Legendary), Line(Legendary).upgradeIcon.sprite);
            // Sprites is not public, so it is reached by reflection in order to empty it
            // afterwards.
            FieldInfo sprites = typeof(PerkIcons).GetField("Sprites", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // Loading from the test assembly logs the warning, and the Epic and Legendary
                // lines then use sprites of width 3 and 2, widths that LoadImage reads from the
                // PNG header.
                string log = Capture(() => PerkIcons.Load(typeof(DiscoveryTests).Assembly, PerkPlugin.PerkLog));
                Assert.Contains("Icônes de perk non chargées", log);
                Assert.Equal(3, Line(Epic).upgradeIcon.sprite.texture.width);
                Assert.Equal(2, Line(Legendary).upgradeIcon.sprite.texture.width);
            }
            finally
            {
                // The plugin's own icons are loaded again and the Sprites dictionary is emptied,
                // so later tests do not get the test sprites.
                PerkIcons.Load(typeof(DiscoveryPerk).Assembly, PerkPlugin.PerkLog);
                ((IDictionary)sprites.GetValue(null)).Clear();
            }
        }

        [Fact]
        public void PatchErrors_AreLoggedWithContext_AndTheGameGoesOn()
        {
            var broken = new TemporaryUpgradeManager { _temporaryScalings = null };
            // The Awake patch throws on the null list; the error is logged with its context and
            // Awake still returns normally.
            Assert.Contains("Perk Découverte ajout : System.NullReferenceException", Capture(broken.Awake));

            TemporaryUpgradeManager run = NewRun();
            // A scaling epic delta of 7 plus a missing config entry makes the patch throw;
            // Safe.Prefix then returns true, so the game's own CalculateTemporaryDelta runs and
            // returns the 7.
            run._temporaryScalings.Find(s => s.upgradeType == DiscoveryType).epicDelta = 7;
            ConfigEntry<float> epic = PerkPlugin.Deltas[Epic];
            PerkPlugin.Deltas[Epic] = null;
            try
            {
                float delta = 0;
                Assert.Contains("Perk Découverte valeur", Capture(() => delta = run.CalculateTemporaryDelta(DiscoveryType, Epic)));
                Assert.Equal(7f, delta);
            }
            finally
            {
                // The entry is put back so that later tests still read the Epic delta.
                PerkPlugin.Deltas[Epic] = epic;
            }
        }

        [Fact]
        public void PerkTypeAndName_ForIntegratingMods()
        {
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            // The name follows the UI culture, which is set to English here.
            Assert.Equal((DiscoveryType, "Discovery"), (_perk.PerkType, _perk.PerkName));
        }
    }
}
