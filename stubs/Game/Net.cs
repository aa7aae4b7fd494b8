// Stand-in for the game's network and shared combat types (ZNet, ZNetView, ZDO, ZRoutedRpc, HitData,
// IDestructible, DropTable, EffectList, Utils): one process is the only client; state lives in memory.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic across runs (string.GetHashCode is randomised per process in .NET).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    // Prefab name of an instance: its name without the "(Clone)" that Instantiate adds.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Replaces each $token (letters, digits, '_') with its translation; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            int end = i + 1;
            while (text[i] == '$' && end < text.Length && (char.IsAsciiLetterOrDigit(text[end]) || text[end] == '_')) end++;
            if (end > i + 1 && m_translations.TryGetValue(text.Substring(i + 1, end - i - 1), out string value))
            {
                sb.Append(value);
                i = end - 1;
            }
            else sb.Append(text[i]);
        }
        return sb.ToString();
    }
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => ZNet.instance == null || m_owner == ZNet.instance.GetUID();

    public void Set(int hash, object value) => m_values[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(int hash, bool value) => Set(hash, (object)value);
    public void Set(int hash, float value) => Set(hash, (object)value);
    public void Set(int hash, long value) => Set(hash, (object)value);
    public void Set(int hash, string value) => Set(hash, (object)value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(string name) => Get(name.GetStableHashCode(), 0);
    public long GetLong(int hash) => Get(hash, 0L);
    public string GetString(string name) => Get(name.GetStableHashCode(), "");
    public string GetString(int hash) => Get(hash, "");
}

// Hashes of the ZDO keys the plugin and the stand-ins share.
public static class ZDOVars
{
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // The world clock starts at a fixed date and follows Time.time.
    public static readonly DateTime s_worldStart = new DateTime(2000, 1, 1);
    public long m_uid = 1;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public long GetUID() => m_uid;
    public DateTime GetTime() => s_worldStart.AddSeconds(Time.time);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    // Like the game, a view that wakes in the world gets its own ZDO, owned by this client.
    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZNet.instance != null ? ZNet.instance.GetUID() : 0L);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null && ZNet.instance != null) m_zdo.SetOwner(ZNet.instance.GetUID()); }

    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        m_zdo?.Set("scale", scale.x);
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    // Every client runs the handler of this object; here the only client is this one.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.instance != null ? ZNet.instance.GetUID() : 0L;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    // What was sent to another client, as sent: (target, method, parameters).
    public readonly List<(long target, string method, object[] parameters)> m_sentToOthers = new List<(long, string, object[])>();

    /// <summary>
    /// The server flag is ignored and only the instance is set. The game's router keeps the flag to
    /// decide whether it is the server.
    /// </summary>
    public ZRoutedRpc(bool server) { instance = this; }

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name.GetStableHashCode(), f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.instance != null ? ZNet.instance.GetUID() : 0L;
        if (targetPeerID != Everybody && targetPeerID != self)
        {
            m_sentToOthers.Add((targetPeerID, methodName, parameters));
            return;
        }
        if (targetPeerID == Everybody) m_sentToOthers.Add((targetPeerID, methodName, parameters));
        HandleRoutedRPC(self, methodName, parameters);
    }

    // Runs the handler of this client, as when a routed call arrives from `sender`.
    public void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}

[Flags]
public enum DestructibleType
{
    Default = 1,
    Tree = 2,
    Character = 4
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public class HitData
{
    /// <summary>
    /// Only three grades exist here, so a modifier either passes damage whole or zeroes it. The
    /// game's enum also has resistant and weak grades (Resistant, Weak, VeryResistant, VeryWeak and
    /// others) that scale damage.
    /// </summary>
    public enum DamageModifier { Normal, Immune, Ignore }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // Damage of one kind after its modifier.
        public static float Apply(float damage, DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return damage;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public int m_toolTier;
    public Collider m_hitCollider;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public bool m_oneOfEach;

    // The prefabs to spawn, one entry per item (a stack of 3 lists its prefab three times).
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0) return result;
        var pool = new List<DropData>(m_drops);
        // The game's table first rolls a drop chance and can then return nothing. This one only
        // rolls the number of picks, so with m_dropMin above zero a non-empty table always gives
        // at least one pick.
        int rolls = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (var d in pool) total += d.m_weight;
            float pick = UnityEngine.Random.Range(0f, total);
            int idx = 0;
            for (; idx < pool.Count - 1 && pick > pool[idx].m_weight; idx++) pick -= pool[idx].m_weight;
            DropData drop = pool[idx];
            int stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int s = 0; s < stack; s++) result.Add(drop.m_item);
            if (m_oneOfEach) pool.RemoveAt(idx);
        }
        return result;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    // The texts shown, newest last: what the game would float over the hit point.
    public readonly List<(HitData.DamageModifier type, Vector3 pos, float damage)> m_shown = new List<(HitData.DamageModifier, Vector3, float)>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg) => m_shown.Add((type, pos, dmg));
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    // The world is flat ground at this height.
    public float m_groundHeight;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// This always returns true at the one fixed height. The game's lookup returns false where no
    /// terrain is found under the point.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }
}
