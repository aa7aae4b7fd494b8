/*
 * Turns the local player's mouse input into spells while a wand is held. A Player.Update postfix
 * opens the spell menu while the right button is down, and closes it on release or when the wand
 * is no longer held. A StartAttack prefix turns the left-click attack into a cast of the chosen
 * spell, limited by one shared cooldown. A blocking prefix and a per-frame reset keep the player
 * from blocking with the wand.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RunescapeMagicValheim
{
    /// <summary>
    /// Values are numbered from 0 in this order. CastSelectedSpell maps each one to a
    /// SpellMechanics method, and any value outside the list casts nothing.
    /// </summary>
    public enum SpellType
    {
        SpectralAxe = 0,
        Splinter,
        OreBlast,
        AreaHarvest,
        InstantGrow,
        InventoryRepair,
        PieceRepair,
        Overdrive
    }

    [HarmonyPatch]
    public static class WandInputPatches
    {
        /// <summary>
        /// Game time of the last accepted cast, shared by every spell.
        /// </summary>
        private static float _lastCastTime = 0f;
        private const float CastCooldown = 0.65f;

        // Проверка экипировки с избыточными условиями для 100% надежности
        public static bool IsHoldingMagicWand(Player player)
        {
            if (player == null) return false;

            // The right-hand item and the current weapon are both checked, each by drop prefab
            // name and by display name. Any one match counts as holding the wand.
            ItemDrop.ItemData rightItem = player.GetRightItem();
            if (rightItem != null)
            {
                if (rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name == RunescapeMagicPlugin.WandPrefabName)
                    return true;
                if (rightItem.m_shared != null && rightItem.m_shared.m_name == "Волшебная палочка")
                    return true;
            }

            ItemDrop.ItemData currentWeapon = player.GetCurrentWeapon();
            if (currentWeapon != null)
            {
                if (currentWeapon.m_dropPrefab != null && currentWeapon.m_dropPrefab.name == RunescapeMagicPlugin.WandPrefabName)
                    return true;
                if (currentWeapon.m_shared != null && currentWeapon.m_shared.m_name == "Волшебная палочка")
                    return true;
            }
            
            return false;
        }

        // --- Патч блокировки: с палочкой в руках игрок не блокирует ---
        [HarmonyPatch(typeof(Humanoid), "IsBlocking")]
        [HarmonyPrefix]
        public static bool OnIsBlockingPrefix(Humanoid __instance, ref bool __result)
        {
            // Returning false skips the game's own check and reports that the player is not
            // blocking.
            if (__instance == Player.m_localPlayer && IsHoldingMagicWand(__instance as Player))
            {
                __result = false;
                return false;
            }
            return true;
        }

        // Интерсепция первичного удара ЛКМ (StartAttack)
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        public static bool OnPrimaryAttackPrefix(Humanoid __instance, Character target, bool secondaryAttack, ref bool __result)
        {
            // Secondary attacks and attacks by other characters go through the normal path.
            if (__instance != Player.m_localPlayer || secondaryAttack) return true;
            
            Player player = __instance as Player;
            if (!IsHoldingMagicWand(player)) return true;

            // Блокируем атаку, если открыто радиальное меню выбора заклинаний
            if (SpellRadialMenu.IsVisible)
            {
                __result = false;
                return false;
            }

            // Таймер кулдауна
            if (Time.time - _lastCastTime < CastCooldown)
            {
                // Example: after a cast at 10.0 s, a click at 10.4 s is rejected (0.4 < 0.65) and
                // one at 10.7 s is accepted. A rejected click does not restart the timer.
                __result = false;
                return false;
            }
            _lastCastTime = Time.time;

            // Сброс любого состояния атаки
            player.m_attack = false;
            // The attack flags and queue timer are cleared so this click leaves no pending attack
            // state behind.
            player.m_attackHold = false;
            player.m_queuedAttackTimer = 0f;

            // Проигрываем анимацию удара
            if (player.m_zanim != null)
            {
                player.m_zanim.SetTrigger("swing_club");
            }

            // Выполняем магию
            CastSelectedSpell(player, RunescapeMagicPlugin.CurrentSpell);
            
            // true reports that an attack started, while returning false keeps the game's
            // StartAttack from running, so the cast fully replaces the swing.
            __result = true;
            return false;
        }

        // Патч механики выбора заклинаний через ПКМ
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        public static void OnPlayerUpdatePostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;

            // Dropping the wand, or TakeInput returning false, closes an open menu instead of
            // leaving it on screen.
            if (!IsHoldingMagicWand(__instance) || !__instance.TakeInput())
            {
                if (SpellRadialMenu.IsVisible)
                {
                    SpellRadialMenu.Instance.Hide(__instance);
                }
                return;
            }

            // Сверхнадежный сброс блока каждый кадр
            __instance.m_blocking = false;

            // ПКМ зажат — показываем выбор заклинания
            if (Input.GetMouseButtonDown(1))
            {
                // The menu stays open only while the right button is held: pressing it shows the
                // menu and releasing it hides the menu.
                SpellRadialMenu.Instance?.Show(__instance);
            }
            else if (Input.GetMouseButtonUp(1) && SpellRadialMenu.IsVisible)
            {
                SpellRadialMenu.Instance?.Hide(__instance);
            }
        }

        private static void CastSelectedSpell(Player player, SpellType spell)
        {
            switch (spell)
            {
                case SpellType.SpectralAxe: SpellMechanics.CastSpectralAxe(player); break;
                case SpellType.Splinter: SpellMechanics.CastSplinter(player); break;
                case SpellType.OreBlast: SpellMechanics.CastOreBlast(player); break;
                case SpellType.AreaHarvest: SpellMechanics.CastAreaHarvest(player); break;
                case SpellType.InstantGrow: SpellMechanics.CastInstantGrow(player); break;
                case SpellType.InventoryRepair: SpellMechanics.CastInventoryRepair(player); break;
                case SpellType.PieceRepair: SpellMechanics.CastPieceRepair(player); break;
                case SpellType.Overdrive: SpellMechanics.CastOverdrive(player); break;
            }
        }
    }
}
