// Stand-in for Valheim's growing things: Pickable (crops, berry bushes), PickableItem (items lying
// about) and Plant (saplings that grow into their grown prefab).
using UnityEngine;
using Object = UnityEngine.Object;

// A thing to pick: while ripe, picking drops m_amount of its item; berry bushes (a respawn time) ripen
// again after it, crops (none) are used up.
public class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;
    public float m_respawnTimeMinutes;
    // Shown while ripe (the berries on a bush).
    public GameObject m_hideWhenPicked;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void Update()
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (m_picked && m_respawnTimeMinutes > 0f && zdo != null
            && WorldUtil.SecondsSince(zdo.GetLong(ZDOVars.s_pickedTime)) >= m_respawnTimeMinutes * 60f)
            SetPicked(false);
    }

    public bool CanBePicked() => !m_picked && m_itemPrefab != null;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        WorldUtil.Drop(m_itemPrefab, m_amount, transform.position + Vector3.up * 0.5f);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) WorldUtil.Remove(m_nview, gameObject);
        return true;
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_picked, picked);
            if (picked) zdo.Set(ZDOVars.s_pickedTime, WorldUtil.Now.Ticks);
        }
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }
}

// An item lying in the world (a mushroom): interacting puts it in the inventory and it is gone.
public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null || m_itemPrefab == null || character.GetInventory() == null) return false;
        if (character.GetInventory().AddItem(m_itemPrefab.gameObject, m_stack) == null) return false;   // no room
        if (character is Player player) player.ShowPickupMessage(m_itemPrefab.m_itemData, m_stack);
        WorldUtil.Remove(m_nview, gameObject);
        return true;
    }
}

// A sapling: planted time in the ZDO; it grows into one of m_grownPrefabs after m_growTime.
public class Plant : MonoBehaviour
{
    public enum Status { Healthy }

    public ZNetView m_nview;
    public Status m_status;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growTime = 3000f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo != null && zdo.GetLong(ZDOVars.s_plantTime) == 0L) zdo.Set(ZDOVars.s_plantTime, WorldUtil.Now.Ticks);
    }

    private void Update()
    {
        ZDO zdo = WorldUtil.Zdo(m_nview);
        if (zdo != null && WorldUtil.SecondsSince(zdo.GetLong(ZDOVars.s_plantTime)) >= m_growTime) Grow();
    }

    // Replaces the sapling with a grown prefab at its place (same rotation and scale); null if it can't.
    public GameObject Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (prefab == null) return null;
        GameObject grown = Object.Instantiate(prefab, transform.position, transform.rotation);
        ZNetView nview = grown.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.SetLocalScale(transform.localScale);
        else grown.transform.localScale = transform.localScale;
        TreeBase tree = grown.GetComponent<TreeBase>();
        if (tree != null) tree.Grow();
        WorldUtil.Remove(m_nview, gameObject);
        return grown;
    }
}
