/*
 * Harmony prefixes that let an "RSM_InstantGrown" flag in a seed bed's ZDO override its
 * germination time. Before a tap or item-add RPC runs, they clear that flag and restore the bed's
 * duration field. The restored value is read by reflection from another plugin's config, with 4000
 * as the fallback.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RunescapeMagicValheim
{
    public static class SeedBedDynamicPatches
    {
        private static float GetOriginalDuration()
        {
            try
            {
                FieldInfo field = AccessTools.TypeByName("SeedBed.Plugin")?.GetField("_germinationDuration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object configEntry = field?.GetValue(null);
                if (configEntry != null)
                {
                    PropertyInfo prop = configEntry.GetType().GetProperty("Value");
                    if (prop != null)
                    {
                        // A missing type, field or Value property falls through to 4000. A value
                        // that is not a float makes the unboxing cast throw, and the catch also
                        // turns that into 4000.
                        return (float)prop.GetValue(configEntry);
                    }
                }
            }
            catch { }
            return 4000f;
        }

        /// <summary>
        /// With the flag set, returning false makes Harmony skip the original and use __result.
        /// Otherwise, including when there is no valid ZNetView, the original runs.
        /// </summary>
        public static bool GetGerminationTimePrefix(MonoBehaviour __instance, ref double __result)
        {
            if (__instance == null) return true;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                ZDO zdo = nv.GetZDO();
                if (zdo.GetBool("RSM_InstantGrown", false))
                {
                    __result = 99999999.0; // Бесконечное время прорастания
                    return false;
                }
            }
            return true;
        }

        public static void RpcTapPrefix(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                nv.GetZDO().Set("RSM_InstantGrown", false);
            }

            // Overwrites the instance's duration field with the config value; if the type has no
            // such field, nothing is written.
            FieldInfo durationField = __instance.GetType().GetField("m_germinationDuration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            durationField?.SetValue(__instance, GetOriginalDuration());
        }

        public static void RpcAddItemPrefix(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                nv.GetZDO().Set("RSM_InstantGrown", false);
            }

            FieldInfo durationField = __instance.GetType().GetField("m_germinationDuration", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            durationField?.SetValue(__instance, GetOriginalDuration());
        }
    }
}
