// Example host: loads DiscoveryPerk as BepInEx does, then plays the game's part over the stand-ins in stubs/.
// Arguments: the rarities of the Discovery choices offered in turn, e.g. Common Legendary Legendary.
using System;
using System.Linq;
using SCTPerks.Discovery;
using UnityEngine;

// Load runs first, as under BepInEx, so the perk is in place before any of the game objects below
// are created.
var perk = new DiscoveryPerk();
perk.Load();

// CreateChoice reads UpgradeManager.Instance and Init reads SpriteManager.Instance, so both are
// set before the first choice is made.
UpgradeManager.Instance = new UpgradeManager();
SpriteManager.Instance = new SpriteManager();
var hud = PlayerStatsHUD.Instance = new PlayerStatsHUD { playerStatPrefab = new StatLineUI(), statsContainer = new Transform() };
var upgrades = new TemporaryUpgradeManager();
// Awake sets TemporaryUpgradeManager.Instance and is where the Discovery scaling gets added;
// without it IsTemporaryUpgradeTypeUnlocked finds no scaling and the perk is never offered.
upgrades.Awake();
var blocks = new BlockManager();
for (int x = 0; x < 8; x++)
{
    for (int y = -2; y <= 2; y++)
    {
        // Ore sits where x + y is even, e.g. (0,0), (1,1) and (2,0); a negative odd sum leaves
        // remainder -1, so that cell has none.
        blocks.tiles[new Vector3Int(x, y, 0)] = new Tile { durability = 3, hasOre = (x + y) % 2 == 0 };
    }
}

foreach (string arg in args)
{
    // The perk stops being offered once it is disabled or its value has reached the cap, so later
    // arguments can print this line.
    if (!upgrades.IsTemporaryUpgradeTypeUnlocked(perk.PerkType))
    {
        Console.WriteLine($"{arg}: {perk.PerkName} not offered");
        continue;
    }
    // Enum.Parse throws on a name that is not a rarity; the rarity printed can differ from the
    // argument, since Common and Rare come back as Epic.
    TemporaryUpgradeChoice choice = upgrades.CreateChoice(perk.PerkType, Enum.Parse<TemporaryUpgradeRarity>(arg));
    var line = new TemporaryUpgradeChoiceLine();
    line.Init(choice);
    line.RefreshLocalizedTexts();
    Console.WriteLine($"{arg} -> {choice.rarity}: {line.titleText.text} | {line.valueText.text} | icon {line.upgradeIcon.sprite.name}");
    upgrades.SelectChoice(choice);
    hud.Refresh();
    var stats = hud.statsContainer.children.OfType<StatLineUI>().Where(s => s.visible).Select(s => $"{s.text} ({s.icon.name})");
    Console.WriteLine($"  value {UpgradeManager.Instance.GetValue(perk.PerkType)}; HUD: {string.Join(", ", stats)}");
}

// Durability 3 minus 3 breaks the tile; with a Driller heading +x, ore is revealed in the rows
// ahead, as many as the value taken above.
blocks.ModifyTileDurability(new Vector3Int(0, 0, 0), 3, new Vector2(1, 0), new Driller());
var revealed = blocks.tiles.Where(t => t.Value.oreRevealed).Select(t => $"({t.Key.x},{t.Key.y})");
Console.WriteLine("Driller broke (0,0) heading +x; ore revealed at: " + string.Join(" ", revealed));
