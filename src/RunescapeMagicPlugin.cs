/*
 * BepInEx entry point. On load it stores the logger and instance in statics and applies every
 * Harmony patch in this assembly. When an optional mod is present, it also adds three prefixes to
 * that mod at runtime, and OnDestroy removes the patches again. The class also holds the currently
 * selected spell and helpers that spell code uses to read skill levels and to check and pay
 * stamina and health costs.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace RunescapeMagicValheim
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class RunescapeMagicPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.custom.runescapemagicvalheim";
        public const string PluginName = "Runescape Magic in Valheim";
        public const string PluginVersion = "1.1.3";

        /// <summary>
        /// Set in Awake. It is static so other classes can log without a plugin reference.
        /// </summary>
        internal static ManualLogSource Log;
        internal static RunescapeMagicPlugin Instance;

        // Состояние текущего магического заклинания
        public static SpellType CurrentSpell;

        // Уникальная константа префаба
        public const string WandPrefabName = "RunescapeMagicWand";

        /// <summary>
        /// UnpatchAll(PluginGUID) in OnDestroy removes only the patches made under this id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            // Set before patching, so patched code that runs early can already log.
            Instance = this;
            Log = Logger;

            try
            {
                // Самопатчим всю логику мода
                _harmony.PatchAll(Assembly.GetExecutingAssembly());
                // Runs after PatchAll, so an exception in PatchAll also skips these runtime
                // patches.
                TryPatchSeedBedMod(_harmony);

                Log.LogInfo($"{PluginName} v{PluginVersion} успешно загружен!");
            }
            catch (Exception ex)
            {
                Log.LogError($"[RunescapeMagic] Ошибка при инициализации Harmony: {ex}");
            }
        }

        /// <summary>
        /// The optional mod's type is found by name at runtime, so there is no compile-time
        /// reference to it. Each of its three methods is patched only if present, and any failure
        /// is logged as a warning without affecting the rest of the mod.
        /// </summary>
        private static void TryPatchSeedBedMod(Harmony harmony)
        {
            try
            {
                // Патчим мод SeedBed, только если он загружен
                var t = AccessTools.TypeByName("SeedBed.Functions.Germination");
                if (t == null) return;

                var getGerminationTime = AccessTools.Method(t, "GetGerminationTime");
                if (getGerminationTime != null)
                {
                    harmony.Patch(getGerminationTime, prefix: new HarmonyMethod(AccessTools.Method(typeof(SeedBedDynamicPatches), nameof(SeedBedDynamicPatches.GetGerminationTimePrefix))));
                }

                var rpcTap = AccessTools.Method(t, "RPC_Tap");
                if (rpcTap != null)
                {
                    harmony.Patch(rpcTap, prefix: new HarmonyMethod(AccessTools.Method(typeof(SeedBedDynamicPatches), nameof(SeedBedDynamicPatches.RpcTapPrefix))));
                }

                var rpcAddItem = AccessTools.Method(t, "RPC_AddItem");
                if (rpcAddItem != null)
                {
                    harmony.Patch(rpcAddItem, prefix: new HarmonyMethod(AccessTools.Method(typeof(SeedBedDynamicPatches), nameof(SeedBedDynamicPatches.RpcAddItemPrefix))));
                }

                Log.LogInfo("[RunescapeMagic] Интеграция с модом SeedBed успешно подключена.");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[RunescapeMagic] Не удалось подключить патч к SeedBed: {ex.Message}");
            }
        }

        private void OnDestroy()
        {
            _harmony.UnpatchAll(PluginGUID);
        }

        // Получение эффективного уровня навыка игрока (с учётом статус-эффектов)
        public static float GetEffectiveSkillLevel(Player player, Skills.SkillType skillType)
        {
            if (player == null) return 0;
            // Status effects adjust the level through the ref argument, and the result is then
            // floored, so 23.7 becomes 23.
            float lvl = player.GetSkills().GetSkill(skillType).m_level;
            player.GetSEMan().ModifySkillLevel(skillType, ref lvl);
            return Mathf.Floor(lvl);
        }

        // Проверка и списание ресурсов (здоровье и выносливость)
        public static bool HasResources(Player player, float staminaCost, float healthCost = 0f)
        {
            if (player == null) return false;

            if (staminaCost > 0 && !player.HaveStamina(staminaCost))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_notenoughstamina");
                return false;
            }

            // Health must be strictly above the cost, so a spell cannot bring health to zero: 10
            // health with a cost of 10 is refused.
            if (healthCost > 0 && player.GetHealth() <= healthCost)
            {
                player.Message(MessageHud.MessageType.Center, "Недостаточно здоровья для сотворения заклинания!");
                return false;
            }

            return true;
        }

        public static bool TryConsumeResources(Player player, float staminaCost, float healthCost = 0f)
        {
            // Checks before spending anything, so a refused cast costs nothing. Zero costs are
            // skipped.
            if (!HasResources(player, staminaCost, healthCost)) return false;

            if (staminaCost > 0) player.UseStamina(staminaCost);
            if (healthCost > 0) player.SetHealth(player.GetHealth() - healthCost);

            return true;
        }
    }
}
