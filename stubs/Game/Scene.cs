// Stand-in for Valheim's scene and UI singletons: ZNetScene, ObjectDB, Game, Hud, MessageHud,
// GameCamera, ZCursor and the inventory window's visibility (InventoryGui).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    // Registers every vanilla prefab, keyed by the stable hash of its name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in VanillaContent.Prefabs)
        {
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    // Removes a networked object: its ZDO goes at once (the view turns invalid), the object at frame end.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null) nview.m_zdo = null;
        Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    // Set before Awake (add the component to an inactive object, then activate it) for a database that
    // wakes empty, like the game's before its content is copied in (CopyOtherDB).
    public bool m_startEmpty;

    // Loads the vanilla items (every content prefab with an ItemDrop) and recipes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (!m_startEmpty)
        {
            foreach (GameObject prefab in VanillaContent.Prefabs)
                if (prefab.GetComponent<ItemDrop>() != null) m_items.Add(prefab);
            m_recipes.AddRange(VanillaContent.Recipes);
        }
        UpdateItemHashes();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    // Everything the HUD shows sits under this root.
    public GameObject m_rootObject;
    // The game's own radial menus (emotes and the like) are open.
    public bool m_radialOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        GameObject label = new GameObject("HudText", typeof(RectTransform), typeof(Text));
        label.transform.SetParent(m_rootObject.transform, false);
        Text text = label.GetComponent<Text>();
        text.font = new Font("AveriaSerifLibre-Bold");
        text.text = "";
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InRadial() => instance != null && instance.m_radialOpen;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

// The inventory window: while it is open the player takes no input (Player.TakeInput).
public static class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

// The game's cursor wrapper.
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}

// A third-person camera behind the local player's look, m_distance away from the eye. The scroll wheel
// zooms (not while a radial menu or the inventory is open). The camera moves only when the player's eye,
// look or the distance changed; if something else (the host) moved or turned the camera, the camera
// keeps that pose and the player takes its direction as the look.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;

    private bool m_placed;
    private Vector3 m_placedPos;
    private Quaternion m_placedRot;
    private (Vector3 eye, float yaw, float pitch, float distance) m_placedFor;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() { UpdateCamera(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (scroll != 0f && !Hud.InRadial() && !InventoryGui.IsVisible())
            m_distance = Mathf.Clamp(m_distance - scroll * m_zoomSens, m_minDistance, m_maxDistance);

        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_placed && (transform.position != m_placedPos || transform.rotation != m_placedRot))
        {
            player.SetLookDir(transform.forward);
            Remember(player);
            return;
        }
        var state = (player.GetEyePoint(), player.m_lookYaw, player.m_lookPitch, m_distance);
        if (m_placed && state.Equals(m_placedFor)) return;
        Quaternion look = player.GetLookRotation();
        transform.rotation = look;
        transform.position = state.Item1 - look * Vector3.forward * m_distance;
        Remember(player);
    }

    private void Remember(Player player)
    {
        m_placed = true;
        m_placedPos = transform.position;
        m_placedRot = transform.rotation;
        m_placedFor = (player.GetEyePoint(), player.m_lookYaw, player.m_lookPitch, m_distance);
    }
}
