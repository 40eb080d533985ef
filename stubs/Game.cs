// Stand-in for the game's own classes (level-up perks, stats HUD, mining grid): a plain model that lets the perk code run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum UpgradeType { RangeReveal }

public enum TemporaryUpgradeRarity { Common, Rare, Epic, Legendary }

public class TemporaryUpgradeScaling
{
    public UpgradeType upgradeType;
    public float commonDelta, rareDelta, epicDelta, legendaryDelta, maxValue;
}

public struct TemporaryUpgradeChoice
{
    public UpgradeType upgradeType;
    public TemporaryUpgradeRarity rarity;
    public float baseValue, delta, resultValue;
}

public class TemporaryUpgradeManager : MonoBehaviour
{
    public static TemporaryUpgradeManager Instance;
    public Il2CppSystem.Collections.Generic.List<TemporaryUpgradeScaling> _temporaryScalings = new Il2CppSystem.Collections.Generic.List<TemporaryUpgradeScaling>();
    private readonly List<TemporaryUpgradeChoice> _taken = new List<TemporaryUpgradeChoice>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => Instance = this;

    private TemporaryUpgradeScaling Scaling(UpgradeType type) => _temporaryScalings.Find(s => s.upgradeType == type);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float CalculateTemporaryDelta(UpgradeType upgradeType, TemporaryUpgradeRarity rarity)
    {
        TemporaryUpgradeScaling s = Scaling(upgradeType);
        return new[] { s.commonDelta, s.rareDelta, s.epicDelta, s.legendaryDelta }[(int)rarity];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTemporaryUpgradeTypeUnlocked(UpgradeType upgradeType) => Scaling(upgradeType) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TemporaryUpgradeChoice CreateChoice(UpgradeType upgradeType, TemporaryUpgradeRarity rarity)
    {
        float baseValue = UpgradeManager.Instance.GetValue(upgradeType);
        float delta = CalculateTemporaryDelta(upgradeType, rarity);
        float max = Scaling(upgradeType).maxValue;
        return new TemporaryUpgradeChoice
        {
            upgradeType = upgradeType,
            rarity = rarity,
            baseValue = baseValue,
            delta = delta,
            resultValue = max > 0 ? Mathf.Min(baseValue + delta, max) : baseValue + delta,
        };
    }

    /// <summary>The level-up pick: the player takes the choice.</summary>
    public void SelectChoice(TemporaryUpgradeChoice choice) => _taken.Add(choice);

    public float ApplyToValue(UpgradeType type, float value)
    {
        foreach (TemporaryUpgradeChoice choice in _taken)
        {
            value += choice.upgradeType == type ? choice.delta : 0;
        }
        return value;
    }
}

public class UpgradeManager : MonoBehaviour
{
    public static UpgradeManager Instance;

    /// <summary>Permanent upgrades are not modelled: every type is 0 until patched.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetValue(UpgradeType type) => 0f;
}

public class SpriteManager : MonoBehaviour
{
    public static SpriteManager Instance;
    private readonly Dictionary<(UpgradeType, TemporaryUpgradeRarity), Sprite> _icons = new Dictionary<(UpgradeType, TemporaryUpgradeRarity), Sprite>();

    public Sprite GetTemporaryUpgradeIcon(UpgradeType type, TemporaryUpgradeRarity rarity)
    {
        if (!_icons.TryGetValue((type, rarity), out Sprite icon))
        {
            _icons[(type, rarity)] = icon = new Sprite { name = type + "_" + rarity };
        }
        return icon;
    }
}

public class TemporaryUpgradeChoiceLine : MonoBehaviour
{
    public TemporaryUpgradeChoice choice;
    public TextMeshProUGUI titleText = new TextMeshProUGUI();
    public TextMeshProUGUI valueText = new TextMeshProUGUI();
    public Image upgradeIcon = new Image();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(TemporaryUpgradeChoice choice)
    {
        this.choice = choice;
        upgradeIcon.sprite = SpriteManager.Instance.GetTemporaryUpgradeIcon(choice.upgradeType, choice.rarity);
        valueText.text = "+" + choice.delta;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizedTexts() => titleText.text = choice.upgradeType.ToString();
}

public class PlayerStatsHUD : MonoBehaviour
{
    public static PlayerStatsHUD Instance;
    public StatLineUI playerStatPrefab;
    public Transform statsContainer;

    /// <summary>The game's own stat lines are not modelled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() { }
}

public class StatLineUI : MonoBehaviour
{
    public Sprite icon;
    public string text;
    public bool visible = true;

    public void Set(Sprite icon, string text)
    {
        this.icon = icon;
        this.text = text;
    }

    public void SetVisible(bool visible) => this.visible = visible;
}

public class Tile
{
    public int durability;
    public bool hasOre;
    public bool oreRevealed;
}

public class BlockManager : MonoBehaviour
{
    public readonly Dictionary<Vector3Int, Tile> tiles = new Dictionary<Vector3Int, Tile>();

    /// <summary>Takes amount off the tile's durability and removes the tile at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyTileDurability(Vector3Int position, int amount, Vector2 hitDirection, Driller driller)
    {
        if (tiles.TryGetValue(position, out Tile tile) && (tile.durability -= amount) <= 0)
        {
            tiles.Remove(position);
        }
    }
}

public class Driller : MonoBehaviour { }
