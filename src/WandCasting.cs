/*
 * Turns the wand into a spell tool by patching player input. A primary attack with the wand casts
 * the selected spell under a shared cooldown instead of swinging. The right mouse button opens and
 * closes the radial spell menu in place of blocking. Alt plus scroll cycles the spell's mode while
 * the camera zoom is held still. The inventory-repair RPC is registered once per game session from
 * Player.Awake, and its flag is cleared when the Game object is destroyed so the next session
 * registers it again.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace RunescapeMagicValheim
{
    // Патчи ввода мыши и кулдауна атаки для сотворения заклинаний палочкой
    [HarmonyPatch]
    public static class WandInputPatches
    {
        /// <summary>
        /// Time of the last accepted cast, shared by all spells; 0.65 seconds must pass before the
        /// next one.
        /// </summary>
        private static float _lastCastTime = 0f;
        private const float CastCooldown = 0.65f;

        /// <summary>
        /// Matches by prefab name or by display name. The right hand is checked before the current
        /// weapon.
        /// </summary>
        public static bool IsHoldingMagicWand(Player player)
        {
            if (player == null) return false;
            // Проверяем предмет в правой руке и текущее оружие
            ItemDrop.ItemData rightItem = player.GetRightItem();
            if (rightItem != null)
            {
                if (rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name == RunescapeMagicPlugin.WandPrefabName) return true;
                if (rightItem.m_shared != null && rightItem.m_shared.m_name == "Волшебная палочка") return true;
            }

            ItemDrop.ItemData currentWeapon = player.GetCurrentWeapon();
            if (currentWeapon != null)
            {
                if (currentWeapon.m_dropPrefab != null && currentWeapon.m_dropPrefab.name == RunescapeMagicPlugin.WandPrefabName) return true;
                if (currentWeapon.m_shared != null && currentWeapon.m_shared.m_name == "Волшебная палочка") return true;
            }

            return false;
        }

        // Запрещаем механику блокирования щитом при ПКМ на палочке
        [HarmonyPatch(typeof(Humanoid), "IsBlocking")]
        [HarmonyPrefix]
        public static bool OnIsBlockingPrefix(Humanoid __instance, ref bool __result)
        {
            // Skipping the original and reporting false means the right mouse button never raises
            // a block while the local player holds the wand.
            if (__instance == Player.m_localPlayer && IsHoldingMagicWand(__instance as Player))
            {
                __result = false;
                return false;
            }
            return true;
        }

        // Перехватываем основную атаку (ЛКМ)
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        public static bool OnPrimaryAttackPrefix(Humanoid __instance, Character target, bool secondaryAttack, ref bool __result)
        {
            // Remote players and secondary attacks run the vanilla attack untouched.
            if (__instance != Player.m_localPlayer || secondaryAttack) return true;
            Player player = __instance as Player;

            if (!IsHoldingMagicWand(player)) return true;

            // Блокируем способности, если открыто меню выбора заклинаний
            if (SpellRadialMenu.IsVisible)
            {
                // Reporting false tells the caller that no attack started while the menu is open.
                __result = false;
                return false;
            }

            // Кулдаун сотворения
            if (Time.time - _lastCastTime < CastCooldown)
            {
                // Example: a cast at 10.0 s rejects a click at 10.5 s, because 0.5 is less than
                // 0.65, and accepts a click at 10.7 s.
                __result = false;
                return false;
            }

            // Сбрасываем атаку и состояние анимации базы
            _lastCastTime = Time.time;
            // Clears the attack input flags and the queued attack timer, so no queued vanilla
            // attack follows this cast.
            player.m_attack = false;
            player.m_attackHold = false;
            player.m_queuedAttackTimer = 0f;

            // Визуальная анимация взмаха палочкой-дубинкой
            if (player.m_zanim != null)
            {
                player.m_zanim.SetTrigger("swing_club");
            }

            CastSelectedSpell(player, RunescapeMagicPlugin.CurrentSpell);

            // Reports that an attack started. Returning false skips the vanilla attack, so no club
            // hit is made.
            __result = true;
            return false;
        }

        // Обработка ПКМ для меню заклинаний
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        public static void OnPlayerUpdatePostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;

            // The menu is closed whenever the wand is put away or the player cannot take input, so
            // it never stays open without the wand.
            if (!IsHoldingMagicWand(__instance) || !__instance.TakeInput())
            {
                if (SpellRadialMenu.IsVisible)
                {
                    SpellRadialMenu.Instance.Hide(__instance);
                }
                return;
            }

            // Обнуление устойчивого состояния блокирования
            __instance.m_blocking = false;

            // Alt + колесо мыши переключает режим текущего заклинания, пока меню закрыто
            if (!SpellRadialMenu.IsVisible && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
            {
                // Scroll of 0.01 or less in size is ignored. The sign picks the direction: +1 for
                // forward, -1 for back.
                float scroll = Input.GetAxis("Mouse ScrollWheel");
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    SpellModeManager.CycleMode(__instance, RunescapeMagicPlugin.CurrentSpell, scroll > 0f ? 1 : -1);
                }
            }

            // Holding the right button keeps the menu open, and releasing it hides the menu.
            if (Input.GetMouseButtonDown(1))
            {
                SpellRadialMenu.Instance?.Show(__instance);
            }
            else if (Input.GetMouseButtonUp(1) && SpellRadialMenu.IsVisible)
            {
                SpellRadialMenu.Instance?.Hide(__instance);
            }
        }

        /// <summary>
        /// A SpellType without a case here casts nothing.
        /// </summary>
        private static void CastSelectedSpell(Player player, SpellType spell)
        {
            switch (spell)
            {
                case SpellType.SpectralAxe:
                    SpellMechanics.CastSpectralAxe(player);
                    break;

                case SpellType.Splinter:
                    SpellMechanics.CastSplinter(player);
                    break;

                case SpellType.OreBlast:
                    SpellMechanics.CastOreBlast(player);
                    break;

                case SpellType.AreaHarvest:
                    SpellMechanics.CastAreaHarvest(player);
                    break;

                case SpellType.InstantGrow:
                    SpellMechanics.CastInstantGrow(player);
                    break;

                case SpellType.InventoryRepair:
                    SpellMechanics.CastInventoryRepair(player);
                    break;

                case SpellType.PieceRepair:
                    SpellMechanics.CastPieceRepair(player);
                    break;

                case SpellType.Overdrive:
                    SpellMechanics.CastOverdrive(player);
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(Game), "OnDestroy")]
    public static class GameDestroyPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Clears the registration flag, so the RPC is registered again on the next game's
            // routed-RPC instance.
            PlayerRpcPatches.ResetRegistration();
        }
    }

    // Блокировка изменения дистанции камеры при удержании Alt
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    public static class GameCameraScrollPatch
    {
        private static float _savedDistance;

        [HarmonyPrefix]
        public static void Prefix(GameCamera __instance)
        {
            // Saved before the vanilla update so the postfix can undo any zoom that update
            // applied.
            _savedDistance = __instance.m_distance;
        }

        [HarmonyPostfix]
        public static void Postfix(GameCamera __instance)
        {
            // Отменяем изменение дистанции камеры, пока зажат Alt с палочкой в руке
            if (Player.m_localPlayer != null && WandInputPatches.IsHoldingMagicWand(Player.m_localPlayer))
            {
                // With Alt held, the scroll wheel is used for mode cycling, so the distance is put
                // back and the camera does not zoom.
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                {
                    __instance.m_distance = _savedDistance;
                }
            }
        }
    }

    // Сетевые RPC хэндлеры
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class PlayerRpcPatches
    {
        /// <summary>
        /// Stops the handler from being registered more than once per session; ResetRegistration
        /// clears it.
        /// </summary>
        private static bool s_rpcRegistered = false;

        [HarmonyPostfix]
        public static void OnPlayerAwake(Player __instance)
        {
            try
            {
                if (ZRoutedRpc.instance != null && !s_rpcRegistered)
                {
                    int hash = "RPC_RunescapeRepairInventory".GetStableHashCode();
                    // If the hash is already present, the handler is treated as registered and is
                    // not added again.
                    if (ZRoutedRpc.instance.m_functions != null && ZRoutedRpc.instance.m_functions.ContainsKey(hash))
                    {
                        s_rpcRegistered = true;
                        return;
                    }

                    ZRoutedRpc.instance.Register<string, float>("RPC_RunescapeRepairInventory", delegate (long sender, string casterName, float repairRatio)
                    {
                        // Runs on each client that receives the call and repairs only that
                        // client's own local player.
                        if (Player.m_localPlayer == null) return;

                        int repairedCount = 0;
                        List<ItemDrop.ItemData> items = Player.m_localPlayer.GetInventory().GetAllItems();
                        foreach (var item in items)
                        {
                            // Only items that use durability and are below their maximum are
                            // changed and counted.
                            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                            {
                                float maxDur = item.GetMaxDurability();
                                // Adds a share of the maximum, capped at the maximum: with max
                                // 200, current 50 and ratio 0.25, the result is 50 + 50 = 100.
                                item.m_durability = Mathf.Min(maxDur, item.m_durability + (maxDur * repairRatio));
                                repairedCount++;
                            }
                        }

                        // The sound and message play only when at least one item was repaired, and
                        // casterName is shown exactly as sent.
                        if (repairedCount > 0)
                        {
                            SpellMechanics.PlayRepairSound(Player.m_localPlayer.transform.position);
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, casterName + " восстановил прочность вашего снаряжения!");
                        }
                    });

                    s_rpcRegistered = true;
                }
            }
            catch (Exception ex)
            {
                RunescapeMagicPlugin.Log?.LogWarning($"[RunescapeMagic] Failed to register RPC_RunescapeRepairInventory: {ex.Message}");
            }
        }

        public static void ResetRegistration()
        {
            s_rpcRegistered = false;
        }
    }
}
