// Stand-in for Valheim's items and crafting: ItemDrop (with ItemData / SharedData), Inventory, Recipe,
// Piece, PieceTable and CraftingStation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    // The drops lying in the world (awake ones; prefab templates never wake).
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    private void OnDestroy() { s_instances.Remove(this); }

    // A newly made drop comes out whole: a stack within its limits at full durability.
    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemData item = drop.m_itemData;
        item.m_stack = Mathf.Clamp(item.m_stack, 1, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = Mathf.Clamp(item.m_quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
        item.m_durability = item.GetMaxDurability();
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Chest, Torch, Tool, Misc }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        public bool m_equipped;

        // A copy for another slot; the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, 0f, stackOverride);

        // Name, description, quality, stack, durability (crafting: a new item's), damage, block and weight.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showDurability = true)
        {
            SharedData s = item.m_shared;
            Localization loc = Localization.instance;
            string L(string t) => loc != null ? loc.Localize(t) : t;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var sb = new StringBuilder();
            sb.Append(L(s.m_name));
            if (!string.IsNullOrEmpty(s.m_description)) sb.Append('\n').Append(L(s.m_description));
            sb.Append('\n');
            if (s.m_maxQuality > 1) sb.Append($"\nКачество: {qualityLevel}");
            if (s.m_maxStackSize > 1) sb.Append($"\nСтопка: {stack}/{s.m_maxStackSize}");
            if (s.m_useDurability && showDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float cur = crafting ? max : item.m_durability;
                sb.Append($"\nПрочность: {(max > 0f ? cur / max * 100f : 0f):0}% ({cur:0}/{max:0})");
            }
            // World level raises weapon damage by 50% per level.
            float damage = s.m_damages.GetTotalDamage() + s.m_damages.m_chop + s.m_damages.m_pickaxe;
            if (damage > 0f) sb.Append($"\nУрон: {damage * (1f + 0.5f * worldLevel):0}");
            if (s.m_toolTier > 0) sb.Append($"\nУровень инструмента: {s.m_toolTier}");
            if (s.m_blockPower > 0f) sb.Append($"\nБлок: {s.m_blockPower:0}");
            sb.Append($"\nВес: {s.m_weight * Mathf.Max(1, stack):0.0}");
            return sb.ToString();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public HitData.DamageTypes m_damages;
            public float m_timedBlockBonus;
            public float m_deflectionForce;
            public float m_blockPower;
            public Attack m_attack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public int m_toolTier;
            public PieceTable m_buildPieces;
        }
    }
}

// A grid of width x height slots; a slot holds one item or a stack up to its max stack size.
public class Inventory
{
    public int m_width;
    public int m_height;
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        if (stack <= 0) stack = item.m_stack;
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * maxStack;
        foreach (var other in m_inventory)
            if (CanStack(other, item)) room += Mathf.Max(0, maxStack - other.m_stack);
        return room >= stack;
    }

    // Fills the stacks of the same item first, then takes empty slots (the item itself goes into the first).
    public bool AddItem(ItemDrop.ItemData item) => Add(item) != null;

    // Host helper: adds `amount` of an item prefab (new items at full durability); returns the slot
    // that took the last of them, or null when they don't fit.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_dropPrefab = prefab;
        item.m_durability = item.GetMaxDurability();
        return Add(item);
    }

    private ItemDrop.ItemData Add(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return null;
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        ItemDrop.ItemData last = null;
        foreach (var other in m_inventory)
        {
            if (left <= 0) break;
            if (!CanStack(other, item) || other.m_stack >= maxStack) continue;
            int move = Mathf.Min(left, maxStack - other.m_stack);
            other.m_stack += move;
            left -= move;
            last = other;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData slot = first ? item : item.Clone();
            first = false;
            slot.m_stack = Mathf.Min(left, maxStack);
            left -= slot.m_stack;
            m_inventory.Add(slot);
            last = slot;
        }
        m_onChanged?.Invoke();
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        item.m_equipped = false;
        m_onChanged?.Invoke();
        return true;
    }

    // Total stack of an item, by its shared name ("$item_wood") or its prefab name ("Wood").
    public int CountItems(string name)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name || (item.m_dropPrefab != null && item.m_dropPrefab.name == name)) count += item.m_stack;
        return count;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    // The station that must be in range to build (and, for repairs, to repair) this piece.
    public CraftingStation m_craftingStation;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    // The stations standing in the world.
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public EffectList m_repairItemDoneEffects = new EffectList();

    private void Awake() { m_allStations.Add(this); }
    private void OnDestroy() { m_allStations.Remove(this); }

    // True when an active station of that name has the point within its build range.
    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || station.m_name != name || !station.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return true;
        }
        return false;
    }
}
