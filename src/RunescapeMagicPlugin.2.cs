using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RunescapeMagicValheim
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class RunescapeMagicPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.custom.runescapemagicvalheim";
        public const string PluginName = "Runescape Magic in Valheim";
        public const string PluginVersion = "1.0.5";

        internal static ManualLogSource Log;
        internal static RunescapeMagicPlugin Instance;
        private readonly Harmony _harmony = new Harmony(PluginGUID);

        // Активное заклинание в переменной состояния
        public static SpellType CurrentSpell = SpellType.SpectralAxe;

        // Имя префаба палочки
        public const string WandPrefabName = "RunescapeMagicWand";

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            
            try 
            {
                // Both patching steps share one try block, so a failure in PatchAll skips the
                // optional SeedBed hook.
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                TryPatchSeedBedMod(_harmony);
                Log.LogInfo($"{PluginName} v{PluginVersion} успешно загружен!");
            }
            catch(Exception ex)
            {
                Log.LogError($"[RunescapeMagic] Ошибка при инициализации Harmony: {ex}");
            }
        }

        private static void TryPatchSeedBedMod(Harmony harmony)
        {
            try
            {
                // The type is looked up by name so that SeedBed stays optional; if it is absent,
                // nothing is patched.
                Type seedBedGermination = AccessTools.TypeByName("SeedBed.Functions.Germination");
                if (seedBedGermination == null) return;

                // Each method is patched only when it exists, so a missing method skips only its
                // own hook.
                MethodInfo getGermTime = AccessTools.Method(seedBedGermination, "GetGerminationTime");
                if (getGermTime != null)
                {
                    harmony.Patch(getGermTime, prefix: new HarmonyMethod(typeof(SeedBedDynamicPatches), "GetGerminationTimePrefix"));
                }

                MethodInfo rpcTap = AccessTools.Method(seedBedGermination, "RPC_Tap");
                if (rpcTap != null)
                {
                    harmony.Patch(rpcTap, prefix: new HarmonyMethod(typeof(SeedBedDynamicPatches), "RpcTapPrefix"));
                }

                MethodInfo rpcAdd = AccessTools.Method(seedBedGermination, "RPC_AddItem");
                if (rpcAdd != null)
                {
                    harmony.Patch(rpcAdd, prefix: new HarmonyMethod(typeof(SeedBedDynamicPatches), "RpcAddItemPrefix"));
                }

                Log.LogInfo("[RunescapeMagic] Интеграция с модом SeedBed успешно подключена.");
            }
            catch (Exception ex)
            {
                // Only the message is logged, so a failed SeedBed hook costs a warning and does
                // not stop loading.
                Log.LogWarning($"[RunescapeMagic] Не удалось подключить патч к SeedBed: {ex.Message}");
            }
        }

        private void OnDestroy()
        {
            // Unpatching here undoes every patch made with this Harmony id, including the dynamic
            // SeedBed ones.
            _harmony.UnpatchSelf();
        }

        // Расчет уровня навыка с учетом бонусов от эффектов
        public static float GetEffectiveSkillLevel(Player player, Skills.SkillType skillType)
        {
            if (player == null) return 0f;
            float level = player.GetSkills().GetSkill(skillType).m_level;
            // Status effects may raise or lower the level before it is floored to a whole number.
            player.GetSEMan().ModifySkillLevel(skillType, ref level);
            return Mathf.Floor(level);
        }

        // Проверка ресурсов (Стамина + HP)
        public static bool HasResources(Player player, float staminaCost, float healthCost = 0f)
        {
            if (player == null) return false;

            if (staminaCost > 0f && !player.HaveStamina(staminaCost))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_notenoughstamina");
                return false;
            }

            // The check uses less than or equal, so a cast can never take health to zero; for
            // example 10 HP with a cost of 10 is refused.
            if (healthCost > 0f && player.GetHealth() <= healthCost)
            {
                player.Message(MessageHud.MessageType.Center, "Недостаточно здоровья для сотворения заклинания!");
                return false;
            }

            return true;
        }

        // Списание ресурсов (Стамина + HP)
        public static bool TryConsumeResources(Player player, float staminaCost, float healthCost = 0f)
        {
            // Both costs are checked before anything is taken, so a failure consumes nothing.
            if (!HasResources(player, staminaCost, healthCost)) return false;

            if (staminaCost > 0f)
            {
                player.UseStamina(staminaCost);
            }

            if (healthCost > 0f)
            {
                player.SetHealth(player.GetHealth() - healthCost);
            }

            return true;
        }
    }
}
