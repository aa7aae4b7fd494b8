using HarmonyLib;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace RunescapeMagicValheim
{
    /// <summary>
    /// Harmony prefixes for seed beds, wired up by reflection rather than attributes; the ZDO bool
    /// "RSM_InstantGrown" marks a bed that must not mature by itself.
    /// </summary>
    public static class SeedBedDynamicPatches
    {
        /// <summary>
        /// Reads the seed-bed mod's static config entry by name; if the type, field or Value is
        /// missing or the cast fails, falls back to 4000.
        /// </summary>
        private static float GetOriginalDuration()
        {
            try
            {
                FieldInfo sbDurationField = AccessTools.TypeByName("SeedBed.Plugin")?.GetField("_germinationDuration", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                object configObj = sbDurationField?.GetValue(null);
                if (configObj != null)
                {
                    PropertyInfo valProp = configObj.GetType().GetProperty("Value");
                    if (valProp != null)
                    {
                        // Unboxing cast: throws unless Value is exactly a float, which the catch
                        // turns into the default.
                        return (float)valProp.GetValue(configObj);
                    }
                }
            }
            catch { }

            return 4000f;
        }

        public static bool GetGerminationTimePrefix(MonoBehaviour __instance, ref double __result)
        {
            if (__instance == null) return true;
            ZNetView zNetView = __instance.GetComponent<ZNetView>();
            // The mark lives on the ZDO, so it follows the networked object rather than this
            // component instance.
            if (zNetView != null && zNetView.IsValid() && zNetView.GetZDO().GetBool("RSM_InstantGrown", false))
            {
                // Return an astronomically large germination time to prevent seedbed from fully maturing automatically
                __result = 99999999.0;
                return false; // Skip the original getter
            }
            return true;
        }

        /// <summary>
        /// Runs before the original tap handler, so that handler already sees the mark cleared and
        /// the restored duration.
        /// </summary>
        public static void RpcTapPrefix(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            
            ZNetView zNetView = __instance.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                // Clear the instant tag
                zNetView.GetZDO().Set("RSM_InstantGrown", false);
            }

            // Restore the base duration
            FieldInfo durationField = __instance.GetType().GetField("m_germinationDuration", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // The field is looked up on the runtime type; if it is absent the duration is left
            // unchanged.
            if (durationField != null)
            {
                durationField.SetValue(__instance, GetOriginalDuration());
            }
        }

        public static void RpcAddItemPrefix(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            
            ZNetView zNetView = __instance.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                // Clear the instant tag
                zNetView.GetZDO().Set("RSM_InstantGrown", false);
            }

            // Restore the base duration
            FieldInfo durationField = __instance.GetType().GetField("m_germinationDuration", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (durationField != null)
            {
                durationField.SetValue(__instance, GetOriginalDuration());
            }
        }
    }
}
