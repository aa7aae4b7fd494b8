// Stand-in for Valheim's stations and building pieces: Smelter, Fermenter, WearNTear, Container,
// ArmorStand, ItemStand, and the creature brains (BaseAI, MonsterAI, AnimalAI, Tameable).
using System;
using System.Collections.Generic;
using UnityEngine;

// A smelter or kiln: an ore queue ("queued", "item"+i) and fuel in the ZDO; smelts one ore per
// m_secPerProduct while fuel lasts (no fuel needed when m_maxFuel is 0); products wait as
// "SpawnOre"/"SpawnAmount" until dropped at the output.
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ZNetView m_nview;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;

    private ZDO Zdo => WorldUtil.Zdo(m_nview);

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void Update()
    {
        ZDO zdo = Zdo;
        if (zdo == null) return;
        string ore = GetQueuedOre();
        if (ore == "" || (m_maxFuel > 0 && GetFuel() < m_fuelPerProduct)) { zdo.Set("accTime", 0f); return; }
        float acc = zdo.GetFloat("accTime") + Time.deltaTime;
        if (acc >= m_secPerProduct)
        {
            acc -= m_secPerProduct;
            RemoveOneOre();
            if (m_maxFuel > 0) SetFuel(GetFuel() - m_fuelPerProduct);
            QueueProcessed(ore);
            SpawnProcessed();
        }
        zdo.Set("accTime", acc);
    }

    private ItemConversion GetConversion(string ore) =>
        m_conversion.Find(c => c.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == ore);

    public int GetQueueSize() => Zdo?.GetInt("queued") ?? 0;
    public string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0") : "";
    public float GetFuel() => Zdo?.GetFloat(ZDOVars.s_fuel) ?? 0f;
    public void SetFuel(float fuel) => Zdo?.Set(ZDOVars.s_fuel, fuel);

    // Puts one ore (prefab name) at the end of the queue, as the game's RPC_AddOre; false if it
    // isn't smeltable here or the queue is full.
    public bool AddOre(string name)
    {
        ZDO zdo = Zdo;
        int n = GetQueueSize();
        if (zdo == null || GetConversion(name) == null || n >= m_maxOre) return false;
        zdo.Set("item" + n, name);
        zdo.Set("queued", n + 1);
        return true;
    }

    // Adds up to `count` fuel, as the game's RPC_AddFuel; returns how many fitted.
    public int AddFuel(int count)
    {
        int added = Mathf.Clamp((int)(m_maxFuel - GetFuel()), 0, count);
        if (added > 0) SetFuel(GetFuel() + added);
        return added;
    }

    public void RemoveOneOre()
    {
        ZDO zdo = Zdo;
        int n = GetQueueSize();
        if (zdo == null || n == 0) return;
        for (int i = 1; i < n; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set("item" + (n - 1), "");
        zdo.Set("queued", n - 1);
    }

    // One more finished product of `ore`; products of another ore are dropped first.
    public void QueueProcessed(string ore)
    {
        ZDO zdo = Zdo;
        if (zdo == null) return;
        if (zdo.GetInt("SpawnAmount") > 0 && zdo.GetString("SpawnOre") != ore) SpawnProcessed();
        zdo.Set("SpawnOre", ore);
        zdo.Set("SpawnAmount", zdo.GetInt("SpawnAmount") + 1);
    }

    // Drops the finished products at the output point.
    public void SpawnProcessed()
    {
        ZDO zdo = Zdo;
        if (zdo == null) return;
        ItemConversion c = GetConversion(zdo.GetString("SpawnOre"));
        Vector3 pos = m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward;
        if (c != null && c.m_to != null) WorldUtil.Drop(c.m_to.gameObject, zdo.GetInt("SpawnAmount"), pos);
        zdo.Set("SpawnAmount", 0);
        zdo.Set("SpawnOre", "");
    }
}

// A fermenter: its content and start time (ticks) in the ZDO; ready m_fermentationDuration seconds
// after it was filled.
public class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Ready }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public ZNetView m_nview;
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private ItemConversion GetConversion(string item) =>
        m_conversion.Find(c => c.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == item);

    public string GetContent() => WorldUtil.Zdo(m_nview)?.GetString(ZDOVars.s_content) ?? "";

    public Status GetStatus()
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo == null || GetContent() == "") return Status.Empty;
        return WorldUtil.SecondsSince(zdo.GetLong(ZDOVars.s_startTime)) < m_fermentationDuration ? Status.Fermenting : Status.Ready;
    }

    // Fills an empty fermenter with an item (prefab name) it can ferment; fermentation starts now.
    public bool AddItem(string name)
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo == null || GetStatus() != Status.Empty || GetConversion(name) == null) return false;
        zdo.Set(ZDOVars.s_content, name);
        zdo.Set(ZDOVars.s_startTime, WorldUtil.Now.Ticks);
        return true;
    }

    // Taps a ready fermenter: its products drop in front of it and it is empty again.
    public bool Tap()
    {
        if (GetStatus() != Status.Ready) return false;
        ItemConversion c = GetConversion(GetContent());
        if (c != null && c.m_to != null) WorldUtil.Drop(c.m_to.gameObject, c.m_producedItems, transform.position + transform.forward + Vector3.up);
        ZDO zdo = WorldUtil.Zdo(m_nview);
        zdo.Set(ZDOVars.s_content, "");
        zdo.Set(ZDOVars.s_startTime, 0L);
        return true;
    }
}

// A building piece's health: kept in the ZDO (ZDOVars.s_health) against the max m_health; it may go
// above the max (fortified), and is removed at 0.
public class WearNTear : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public Piece m_piece;
    public float m_health = 100f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public float GetHealth() => WorldUtil.Zdo(m_nview)?.GetFloat(ZDOVars.s_health, m_health) ?? 0f;

    public float GetHealthPercentage() => m_health > 0f ? GetHealth() / m_health : 0f;

    // Back to full health if damaged; false if it wasn't.
    public bool Repair()
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo == null || GetHealth() >= m_health) return false;
        zdo.Set(ZDOVars.s_health, m_health);
        return true;
    }

    public void Damage(HitData hit)
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        float damage = WorldUtil.Total(hit, default, true);
        if (zdo == null || damage <= 0f) return;
        float health = GetHealth() - damage;
        zdo.Set(ZDOVars.s_health, health);
        WorldUtil.ShowHit(hit.m_point, damage);
        if (health <= 0f) WorldUtil.Remove(m_nview, gameObject);
    }
}

// A chest: an inventory of m_width x m_height slots.
public class Container : MonoBehaviour
{
    public int m_width = 5;
    public int m_height = 2;
    [NonSerialized] public Inventory m_inventory;

    private void Awake() { m_inventory = new Inventory(m_width, m_height); }

    public Inventory GetInventory() => m_inventory;
}

// An armor stand: slots that each hold one item.
public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public ItemDrop.ItemData m_item;
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    // Hangs an item on the first free slot; false when all are taken.
    public bool AttachItem(ItemDrop.ItemData item)
    {
        ArmorStandSlot slot = m_slots.Find(s => s.m_item == null);
        if (item == null || slot == null) return false;
        slot.m_item = item;
        return true;
    }

    public List<ItemDrop.ItemData> GetItems() => m_slots.FindAll(s => s.m_item != null).ConvertAll(s => s.m_item);
}

// An item stand: holds one item.
public class ItemStand : MonoBehaviour
{
    public ItemDrop.ItemData m_item;

    public bool HaveAttachment() => m_item != null;

    public bool AttachItem(ItemDrop.ItemData item)
    {
        if (item == null || HaveAttachment()) return false;
        m_item = item;
        return true;
    }

    public List<ItemDrop.ItemData> GetItems() => HaveAttachment() ? new List<ItemDrop.ItemData> { m_item } : new List<ItemDrop.ItemData>();
}

// Creature brains: only their presence matters here.
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class AnimalAI : BaseAI { }
public class Tameable : MonoBehaviour { }
