// Stand-in for the SeedBed mod (SeedBed.Plugin and SeedBed.Functions.Germination): a bed that takes a
// seed, germinates it for the configured time and then gives germinated seeds when tapped.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SeedBed
{
    [BepInPlugin("SeedBed", "SeedBed", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<float> _germinationDuration;

        private void Awake()
        {
            _germinationDuration = Config.Bind("General", "GerminationDuration", 4000f);
        }
    }
}

namespace SeedBed.Functions
{
    // The seed (ZDOVars.s_content) and the start time (ZDOVars.s_startTime, ticks) live in the ZDO.
    public class Germination : MonoBehaviour
    {
        public enum Status { Empty = 0, Germinating = 1, Ready = 2 }

        private float m_germinationDuration = 4000f;
        // Germinated seeds a tap gives for one seed.
        public int m_yield = 2;
        private ZNetView m_nview;
        private float m_slowTimer;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (Plugin._germinationDuration != null) m_germinationDuration = Plugin._germinationDuration.Value;
            if (m_nview == null) return;
            m_nview.Register("RPC_Tap", RPC_Tap);
            m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
            ReapplyVisuals();
        }

        private void Update()
        {
            m_slowTimer += Time.deltaTime;
            if (m_slowTimer < 1f) return;
            m_slowTimer = 0f;
            SlowUpdate();
        }

        private string GetSeed() => WorldUtil.Zdo(m_nview)?.GetString(ZDOVars.s_content) ?? "";

        public Status GetStatus()
        {
            if (GetSeed() == "") return Status.Empty;
            return GetGerminationTime() < m_germinationDuration ? Status.Germinating : Status.Ready;
        }

        // Seconds since the seed went in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetGerminationTime()
        {
            ZDO zdo = WorldUtil.Zdo(m_nview);
            return zdo == null || GetSeed() == "" ? 0.0 : WorldUtil.SecondsSince(zdo.GetLong(ZDOVars.s_startTime));
        }

        public void SlowUpdate() => ReapplyVisuals();

        // The seed shows while germinating, the sprout when ready.
        public void ReapplyVisuals()
        {
            Status status = GetStatus();
            transform.Find("seed")?.gameObject.SetActive(status == Status.Germinating);
            transform.Find("sprout")?.gameObject.SetActive(status == Status.Ready);
        }

        // A ready bed is tapped.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || GetStatus() != Status.Ready) return false;
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }

        // The owner's tap: the germinated seeds drop beside the bed and it is empty again. Readiness is
        // the tapping side's check (Interact).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_Tap(long sender)
        {
            ZDO zdo = WorldUtil.Zdo(m_nview);
            string seed = GetSeed();
            if (zdo == null || seed == "") return;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(seed) : null;
            if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(seed);
            WorldUtil.Drop(prefab, m_yield, transform.position + transform.forward + Vector3.up * 0.5f);
            zdo.Set(ZDOVars.s_content, "");
            zdo.Set(ZDOVars.s_startTime, 0L);
            ReapplyVisuals();
        }

        // Puts a seed (item prefab name) into an empty bed; germination starts now.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_AddItem(long sender, string itemName)
        {
            ZDO zdo = WorldUtil.Zdo(m_nview);
            if (zdo == null || string.IsNullOrEmpty(itemName) || GetSeed() != "") return;
            zdo.Set(ZDOVars.s_content, itemName);
            zdo.Set(ZDOVars.s_startTime, WorldUtil.Now.Ticks);
            ReapplyVisuals();
        }
    }
}
