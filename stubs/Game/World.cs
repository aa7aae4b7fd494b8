// Stand-in for Valheim's resource objects: TreeBase, TreeLog, Destructible, MineRock5 and MineRock.
// Health lives in the ZDO; destroyed objects leave their drops (ItemDrops) and what they turn into.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

// Stand-in only (not a game class): the world objects' shared work: clock, damage after modifiers, drops, removal.
public static class WorldUtil
{
    public static DateTime Now => ZNet.instance != null ? ZNet.instance.GetTime() : ZNet.s_worldStart.AddSeconds(Time.time);

    // Seconds since a time kept as ticks.
    public static double SecondsSince(long ticks) => (Now - new DateTime(Math.Max(0L, ticks))).TotalSeconds;

    public static ZDO Zdo(ZNetView nview) => nview != null && nview.IsValid() ? nview.GetZDO() : null;

    // Damage of a hit after the modifiers; chop and pickaxe count only when the tool is good enough.
    // The kindless m_damage has no modifier, so it doesn't hurt world objects.
    public static float Total(HitData hit, HitData.DamageModifiers m, bool toolOk)
    {
        HitData.DamageTypes d = hit.m_damage;
        float A(float v, HitData.DamageModifier mod) => v > 0f ? HitData.DamageModifiers.Apply(v, mod) : 0f;
        float total = A(d.m_blunt, m.m_blunt) + A(d.m_slash, m.m_slash) + A(d.m_pierce, m.m_pierce) + A(d.m_fire, m.m_fire)
            + A(d.m_frost, m.m_frost) + A(d.m_lightning, m.m_lightning) + A(d.m_poison, m.m_poison) + A(d.m_spirit, m.m_spirit);
        if (toolOk) total += A(d.m_chop, m.m_chop) + A(d.m_pickaxe, m.m_pickaxe);
        return total;
    }

    // Drops `amount` of an item as ItemDrops (stacks up to the item's max stack) around a point.
    public static void Drop(GameObject prefab, int amount, Vector3 pos)
    {
        while (prefab != null && amount > 0)
        {
            GameObject go = Object.Instantiate(prefab, pos + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null) { amount--; continue; }
            drop.m_itemData.m_stack = Mathf.Min(amount, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
            amount -= drop.m_itemData.m_stack;
            ItemDrop.OnCreateNew(go);
        }
    }

    // Rolls a drop table and drops the result, one stack per item kind.
    public static void Drop(DropTable table, Vector3 pos)
    {
        if (table == null) return;
        var counts = new Dictionary<GameObject, int>();
        var order = new List<GameObject>();
        foreach (GameObject item in table.GetDropList())
        {
            if (item == null) continue;
            if (!counts.ContainsKey(item)) { counts[item] = 0; order.Add(item); }
            counts[item]++;
        }
        foreach (GameObject item in order) Drop(item, counts[item], pos);
    }

    // Removes a networked object (its ZDO goes at once) or a plain one.
    public static void Remove(ZNetView nview, GameObject go)
    {
        if (nview != null && nview.IsValid()) nview.Destroy();
        else if (go != null) Object.Destroy(go);
    }

    public static void ShowHit(Vector3 point, float damage)
    {
        if (DamageText.instance != null) DamageText.instance.ShowText(HitData.DamageModifier.Normal, point, damage);
    }
}

// A standing tree: takes chop damage from a good enough axe; at 0 health it falls, leaving its stub
// and a log where it stood.
public class TreeBase : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    // Seconds a freshly grown tree takes to reach its full size.
    public float m_growTime = 3f;
    [NonSerialized] public bool m_growing;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public float GetHealth() => WorldUtil.Zdo(m_nview)?.GetFloat(ZDOVars.s_health, m_health) ?? 0f;

    public void Damage(HitData hit)
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo == null || hit.m_toolTier < m_minToolTier) return;
        float damage = HitData.DamageModifiers.Apply(hit.m_damage.m_chop, m_damageModifiers.m_chop);
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        zdo.Set(ZDOVars.s_health, health);
        WorldUtil.ShowHit(hit.m_point, damage);
        if (health <= 0f) Fall();
    }

    private void Fall()
    {
        Vector3 pos = transform.position;
        Quaternion rot = transform.rotation;
        if (m_stubPrefab != null) Object.Instantiate(m_stubPrefab, pos, rot);
        // The log lies on the ground in front of the trunk.
        if (m_logPrefab != null) Object.Instantiate(m_logPrefab, pos + rot * new Vector3(0f, 0f, 4f), rot);
        WorldUtil.Remove(m_nview, gameObject);
    }

    // A young tree grows from a tenth of its size to its current (full) scale over m_growTime.
    public void Grow()
    {
        if (m_growing || !gameObject.activeInHierarchy) return;
        StartCoroutine(GrowAnimation(transform.localScale));
    }

    private IEnumerator GrowAnimation(Vector3 full)
    {
        m_growing = true;
        for (float t = 0f; t < m_growTime; t += Time.deltaTime)
        {
            transform.localScale = full * Mathf.Lerp(0.1f, 1f, t / m_growTime);
            yield return null;
        }
        transform.localScale = full;
        m_growing = false;
    }
}

// A fallen log: chopped to 0 it breaks into its drops and, if it has one, two shorter sub-logs.
public class TreeLog : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 60f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo == null || hit.m_toolTier < m_minToolTier) return;
        float damage = HitData.DamageModifiers.Apply(hit.m_damage.m_chop, m_damages.m_chop);
        if (damage <= 0f) return;
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - damage;
        zdo.Set(ZDOVars.s_health, health);
        WorldUtil.ShowHit(hit.m_point, damage);
        if (health > 0f) return;
        Vector3 pos = transform.position;
        WorldUtil.Drop(m_dropWhenDestroyed, pos + Vector3.up * 0.5f);
        if (m_subLogPrefab != null)
            foreach (float along in new[] { -1.5f, 1.5f })
                Object.Instantiate(m_subLogPrefab, pos + transform.rotation * new Vector3(0f, 0f, along), transform.rotation);
        WorldUtil.Remove(m_nview, gameObject);
    }
}

// Anything breakable: bushes, stumps, saplings (Tree type) and plain rocks (Default).
public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public ZNetView m_nview;
    public float m_health = 10f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public DropTable m_dropWhenDestroyed = new DropTable();

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public float GetHealth() => WorldUtil.Zdo(m_nview)?.GetFloat(ZDOVars.s_health, m_health) ?? 0f;

    public void Damage(HitData hit)
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo == null) return;
        float damage = WorldUtil.Total(hit, m_damages, hit.m_toolTier >= m_minToolTier);
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        zdo.Set(ZDOVars.s_health, health);
        WorldUtil.ShowHit(hit.m_point, damage);
        if (health > 0f) return;
        WorldUtil.Drop(m_dropWhenDestroyed, transform.position + Vector3.up * 0.5f);
        WorldUtil.Remove(m_nview, gameObject);
    }
}

// A rock of several hit areas (child colliders), each with its own health ("Health"+i in the ZDO).
// A broken area drops its items; areas left with nothing under them fall and break too; the rock goes
// when every area is broken.
public class MineRock5 : MonoBehaviour, IDestructible
{
    [Serializable]
    public class BoundData
    {
        public Vector3 m_pos;      // centre, relative to the rock's position
        public Vector3 m_size;
    }

    [Serializable]
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
        public BoundData m_bound = new BoundData();
    }

    public ZNetView m_nview;
    public float m_health = 50f;   // of each area
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public bool m_supportCheck = true;
    public bool m_allDestroyed;
    public List<HitArea> m_hitAreas = new List<HitArea>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = new List<HitArea>();
        foreach (Collider col in GetComponentsInChildren<Collider>())
        {
            if (col.gameObject == gameObject) continue;
            Bounds b = col.bounds;
            m_hitAreas.Add(new HitArea
            {
                m_collider = col,
                m_health = m_health,
                m_bound = new BoundData { m_pos = b.center - transform.position, m_size = b.size },
            });
        }
        if (m_nview != null) m_nview.Register<int, float>("RPC_SetAreaHealth", RPC_SetAreaHealth);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public HitArea GetHitArea(int index) => index >= 0 && index < m_hitAreas.Count ? m_hitAreas[index] : null;

    public bool AllDestroyed() => m_hitAreas.TrueForAll(a => a.m_health <= 0f);

    public void SaveHealth()
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo == null) return;
        for (int i = 0; i < m_hitAreas.Count; i++) zdo.Set("Health" + i, m_hitAreas[i].m_health);
    }

    // Shows the standing areas and hides the broken ones (collider and mesh: the area's object).
    public void UpdateMesh()
    {
        foreach (HitArea a in m_hitAreas)
            if (a.m_collider != null) a.m_collider.gameObject.SetActive(a.m_health > 0f);
    }

    // Breaks every standing area that rests neither on the ground (the rock's base) nor on another
    // standing area, until all that is left is supported.
    public void CheckSupport()
    {
        for (bool fell = true; fell;)
        {
            fell = false;
            foreach (HitArea a in m_hitAreas)
                if (a.m_health > 0f && !Supported(a)) { Break(a); fell = true; }
        }
        SaveHealth();
        UpdateMesh();
    }

    private Bounds AreaBounds(HitArea a) => new Bounds(transform.position + a.m_bound.m_pos, a.m_bound.m_size);

    private bool Supported(HitArea a)
    {
        const float eps = 0.25f;
        Bounds b = AreaBounds(a);
        if (b.min.y <= transform.position.y + eps) return true;
        foreach (HitArea o in m_hitAreas)
        {
            if (o == a || o.m_health <= 0f) continue;
            Bounds ob = AreaBounds(o);
            if (Mathf.Abs(ob.max.y - b.min.y) <= eps && ob.min.x < b.max.x - 0.01f && ob.max.x > b.min.x + 0.01f
                && ob.min.z < b.max.z - 0.01f && ob.max.z > b.min.z + 0.01f) return true;
        }
        return false;
    }

    private void Break(HitArea a)
    {
        a.m_health = 0f;
        Vector3 center = transform.position + a.m_bound.m_pos;
        m_destroyedEffect?.Create(center, Quaternion.identity);
        WorldUtil.Drop(m_dropItems, center + Vector3.up * 0.2f);
    }

    private void RPC_SetAreaHealth(long sender, int index, float health)
    {
        HitArea a = GetHitArea(index);
        if (a == null) return;
        a.m_health = health;
        UpdateMesh();
    }

    // A pickaxe hit on the struck area (or the standing one nearest the hit point).
    public void Damage(HitData hit)
    {
        if (m_allDestroyed || WorldUtil.Zdo(m_nview) == null || hit.m_toolTier < m_minToolTier) return;
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider && a.m_health > 0f);
        float best = float.MaxValue;
        if (index < 0)
            for (int i = 0; i < m_hitAreas.Count; i++)
            {
                float d = (transform.position + m_hitAreas[i].m_bound.m_pos - hit.m_point).sqrMagnitude;
                if (m_hitAreas[i].m_health > 0f && d < best) { best = d; index = i; }
            }
        HitArea area = GetHitArea(index);
        float damage = WorldUtil.Total(hit, m_damageModifiers, true);
        if (area == null || damage <= 0f) return;
        area.m_health -= damage;
        WorldUtil.ShowHit(hit.m_point, damage);
        if (area.m_health <= 0f)
        {
            Break(area);
            if (m_supportCheck) CheckSupport();
        }
        SaveHealth();
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetAreaHealth", index, area.m_health);
        if (!AllDestroyed()) return;
        m_allDestroyed = true;
        WorldUtil.Remove(m_nview, gameObject);
    }
}

// An ore rock shown whole (m_baseModel) until its first area breaks; then each area (a collider with
// its meshes under m_areaRoot) shows on its own and goes when broken ("Health"+i in the ZDO).
public class MineRock : MonoBehaviour, IDestructible
{
    public ZNetView m_nview;
    public float m_health = 50f;   // of each area
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_areaRoot;
    public GameObject m_baseModel;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    public bool m_removeWhenDestroyed = true;
    [NonSerialized] public Collider[] m_hitAreas = new Collider[0];
    [NonSerialized] public MeshRenderer[][] m_areaMeshes = new MeshRenderer[0][];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = m_areaRoot != null ? m_areaRoot.GetComponentsInChildren<Collider>() : new Collider[0];
        m_areaMeshes = Array.ConvertAll(m_hitAreas, c => c.GetComponentsInChildren<MeshRenderer>(true));
        if (m_nview != null) m_nview.Register<int>("RPC_Hide", RPC_Hide);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    private float AreaHealth(int i) => WorldUtil.Zdo(m_nview)?.GetFloat("Health" + i, m_health) ?? 0f;

    public bool AllDestroyed()
    {
        for (int i = 0; i < m_hitAreas.Length; i++)
            if (m_hitAreas[i] != null && m_hitAreas[i].gameObject.activeSelf && AreaHealth(i) > 0f) return false;
        return true;
    }

    private void RPC_Hide(long sender, int index)
    {
        if (index < 0 || index >= m_hitAreas.Length || m_hitAreas[index] == null) return;
        m_hitAreas[index].gameObject.SetActive(false);
        if (m_baseModel == null || !m_baseModel.activeSelf) return;
        m_baseModel.SetActive(false);
        foreach (MeshRenderer[] meshes in m_areaMeshes)
            foreach (MeshRenderer mr in meshes) if (mr != null) mr.enabled = true;
    }

    public void Damage(HitData hit)
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo == null || hit.m_toolTier < m_minToolTier) return;
        int index = Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        float best = float.MaxValue;
        if (index < 0 || !m_hitAreas[index].gameObject.activeSelf)
            for (int i = 0; i < m_hitAreas.Length; i++)
            {
                if (m_hitAreas[i] == null || !m_hitAreas[i].gameObject.activeSelf || AreaHealth(i) <= 0f) continue;
                float d = m_hitAreas[i].bounds.SqrDistance(hit.m_point);
                if (d < best) { best = d; index = i; }
            }
        float damage = WorldUtil.Total(hit, m_damageModifiers, true);
        if (index < 0 || damage <= 0f) return;
        float health = AreaHealth(index) - damage;
        zdo.Set("Health" + index, health);
        WorldUtil.ShowHit(hit.m_point, damage);
        if (health > 0f) return;
        Vector3 center = m_hitAreas[index].bounds.center;
        m_destroyedEffect?.Create(center, Quaternion.identity);
        WorldUtil.Drop(m_dropItems, center + Vector3.up * 0.2f);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_Hide", index);
        if (m_removeWhenDestroyed && AllDestroyed()) WorldUtil.Remove(m_nview, gameObject);
    }
}
