/*
 * Spell effects for gathering, farming, repair and crafting magic. Each public Cast method checks
 * the player's tool, effective skill level and stamina or health. It then starts a coroutine on
 * the plugin instance, or fires a projectile through LaunchMagicProjectile whose callback applies
 * the effect at the impact point and struck collider. Most area effects gather colliders with
 * Physics.OverlapSphere, keep each target once in a hash set, and charge resources only after at
 * least one target qualifies, so an empty cast usually costs nothing. The shared static
 * StubToTreePrefab index is filled by IndexTreeStubs and read by ResolveTreePrefabForStub and
 * GetTreeDestructible, so it should be filled before stumps are regrown or sorted from bushes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using System.Reflection;

namespace RunescapeMagicValheim
{
    /// <summary>
    /// SpellMechanics – фабрика магических заклинаний.
    /// Реализует массовую обработку местности, фильтрацию уровней и снарядную механику.
    /// </summary>
    public static class SpellMechanics
    {
        /// <summary>Максимальная дальность снарядов заклинаний (35м).</summary>
        public const float MaxProjectileRange = 35f;

        #region Tree Stub / TreeBase & TreeLog Utilities

        /// <summary>
        /// Reverse-index mapping from a stump's prefab name (e.g. "Stub_fir") to its parent TreeBase prefab.
        /// Needed so InstantGrowAtPoint can regrow stubs whose names don't strip to the tree name.
        /// </summary>
        public static readonly Dictionary<string, GameObject> StubToTreePrefab =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Indexes TreeBase.m_stubPrefab entries across the active ZNetScene prefab list.
        /// </summary>
        public static void IndexTreeStubs(ZNetScene znet)
        {
            // A missing scene or prefab list leaves the index untouched, so a later call with a
            // ready scene can still fill it; repeated calls only add keys, never replace them.
            if (znet == null || znet.m_prefabs == null) return;
            // Walks every registered prefab and keeps only those carrying a TreeBase with a stump
            // prefab set, mapping that stump's name back to the tree that leaves it behind.
            foreach (var prefab in znet.m_prefabs)
            {
                if (prefab == null) continue;
                if (!prefab.TryGetComponent<TreeBase>(out var tb)) continue;
                if (tb.m_stubPrefab == null) continue;
                // Keys are lowercased so they match the lowercased names used by
                // ResolveTreePrefabForStub and GetTreeDestructible; the dictionary's comparer also
                // ignores case. When two trees share one stump prefab, the one earlier in
                // m_prefabs keeps the entry because ContainsKey blocks the overwrite.
                var key = tb.m_stubPrefab.name.ToLowerInvariant();
                if (!StubToTreePrefab.ContainsKey(key))
                    StubToTreePrefab[key] = prefab; // first wins
            }
        }

        /// <summary>
        /// Multi-method resolver: reverse-index from TreeBase.m_stubPrefab → reflection on Advize Stumps Regrow
        /// (if installed) → keyword fallback → null (caller treats as failed).
        /// </summary>
        public static GameObject ResolveTreePrefabForStub(string stubPrefabName, ZNetScene znet)
        {
            // A null result means the stump cannot be regrown, and InstantGrowAtPoint then falls
            // through to its modded-component checks for that object.
            if (string.IsNullOrEmpty(stubPrefabName) || znet == null) return null;
            string key = stubPrefabName.ToLowerInvariant();

            // The reverse index is the first and cheapest source; a stored entry whose GameObject
            // has since been destroyed compares equal to null under Unity's rules and falls
            // through to the next source.
            if (StubToTreePrefab.TryGetValue(key, out var fromIndex) && fromIndex != null)
                return fromIndex;

            // Reflection on Advize_StumpsRegrow public TreesPerStump (defensive, not hard dep).
            try
            {
                // Type.GetType with an assembly-qualified name returns null when that assembly is
                // not loaded, so without it the reflection block is skipped and no exception is
                // raised.
                var srType = System.Type.GetType("Advize_StumpsRegrow.StumpsRegrow, Advize_StumpsRegrow");
                if (srType != null)
                {
                    // Only a public static field is looked up; if it is absent the keyword
                    // fallback below is used.
                    var fld = srType.GetField("TreesPerStump", BindingFlags.Public | BindingFlags.Static);
                    if (fld != null)
                    {
                        // The field value must be exactly a Dictionary of string to List of
                        // GameObject or the cast yields null. The lookup uses the caller's
                        // original-case name, not the lowercased key. Random.Range with int bounds
                        // excludes the upper bound, so the pick is an index from 0 to Count minus
                        // one, spread over all candidates.
                        var dict = fld.GetValue(null) as Dictionary<string, List<GameObject>>;
                        if (dict != null && dict.TryGetValue(stubPrefabName, out var list) && list != null && list.Count > 0)
                            return list[UnityEngine.Random.Range(0, list.Count)];
                    }
                }
            }
            catch { /* defensively swallow — reflection is optional */ }

            // Keyword fallback for stumps the reverse index didn't cover.
            if (key.Contains("beech")) return znet.GetPrefab("Beech1") ?? znet.GetPrefab("Beech_sapling");
            // Keywords are tested top to bottom and the first substring match decides; GetPrefab
            // may return null, so the ?? chains try alternate prefab names in order and the result
            // can still be null. For "stub_birch" the first branch fails and this one tries its
            // three names in turn.
            if (key.Contains("birch")) return znet.GetPrefab("Birch1_aut") ?? znet.GetPrefab("Birch2_aut") ?? znet.GetPrefab("Birch1");
            if (key.Contains("oak")) return znet.GetPrefab("Oak1");
            if (key.Contains("pine")) return znet.GetPrefab("PineTree");
            if (key.Contains("fir")) return znet.GetPrefab("FirTree");
            if (key.Contains("swamp")) return znet.GetPrefab("SwampTree1");
            if (key.Contains("yggdrasil")) return znet.GetPrefab("YggdrasilTree1");
            if (key.Contains("ash")) return znet.GetPrefab("AshTree1");

            // No index entry, reflection match or keyword applied.
            return null;
        }

        #endregion

        #region Tool Tier Helpers

        /// <summary>
        /// Человекочитаемое описание тира кирки для сообщений HUD.
        /// </summary>
        public static string GetPickaxeTierName(int tier)
        {
            // Labels for HUD messages only; tiers 0 to 4 have fixed text and any other value,
            // including negatives, is formatted into the default text with its number.
            switch (tier)
            {
                case 0: return "Оленья кирка (или любая другая)";
                case 1: return "Бронзовая кирка или лучше";
                case 2: return "Железная кирка или лучше";
                case 3: return "Кирка из черного металла или лучше";
                case 4: return "Пепловая кирка из огнеметалла";
                default: return $"Кирка тира {tier} или выше";
            }
        }

        /// <summary>
        /// Человекочитаемое описание тира топора для сообщений HUD.
        /// </summary>
        public static string GetAxeTierName(int tier)
        {
            // Same scheme as the pickaxe labels, used when HasAxe reports an insufficient tier.
            switch (tier)
            {
                case 0: return "Каменный или кремниевый топор";
                case 1: return "Бронзовый топор или лучше";
                case 2: return "Железный топор или лучше";
                case 3: return "Топор из черного металла или лучше";
                case 4: return "Топор из огнеметалла / пепловый";
                default: return $"Топор тира {tier} или выше";
            }
        }

        /// <summary>
        /// Скалярная проверка наличия кирки в инвентаре игрока по минимальному тиру.
        /// Детектирует кирку через skillType == Pickaxes (12) или damages.m_pickaxe > 0 (на случай модовых кирок
        /// с другим skillType но pickaxe-damage). Возвращает true если найдена кирка с m_toolTier >= minToolTier
        /// и она не сломана (m_durability > 0 / !m_useDurability). Иначе возвращает false и пишет причину в failReason.
        /// </summary>
        public static bool HasPickaxe(Player player, int minToolTier, out string failReason)
        {
            // failReason stays null on success so callers can ignore it.
            failReason = null;
            if (player == null || player.GetInventory() == null)
            {
                failReason = "Инвентарь недоступен";
                return false;
            }

            // best starts at -1 as a sentinel for "no usable pickaxe"; tool tiers start at 0, so
            // any usable pickaxe replaces it on the first comparison.
            int best = -1;
            string bestName = null;
            bool foundBroken = false;

            foreach (var item in player.GetInventory().GetAllItems())
            {
                // Empty slots or items without shared data are skipped rather than treated as
                // failures.
                if (item == null || item.m_shared == null) continue;

                // An item counts as a pickaxe when its skill is Pickaxes or it deals any pickaxe
                // damage, so weapons with pickaxe damage also qualify.
                bool isPickaxe = item.m_shared.m_skillType == Skills.SkillType.Pickaxes ||
                                 item.m_shared.m_damages.m_pickaxe > 0f;
                if (!isPickaxe) continue;

                // Broken durability check: useDurability && durability <= 0 → counts as broken, skip from qualification but
                // remember if a tier would have been sufficient so we can give a better hint to the player.
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    // A broken item never sets best. foundBroken is raised only when the broken
                    // item's tier would have been enough, which chooses the broken-pickaxe message
                    // over the no-pickaxe message.
                    if (item.m_shared.m_toolTier >= minToolTier) foundBroken = true;
                    continue;
                }

                // Strictly greater keeps the first item seen among equal tiers, so bestName names
                // the earliest highest-tier pickaxe in inventory order.
                if (item.m_shared.m_toolTier > best)
                {
                    best = item.m_shared.m_toolTier;
                    // Localization can be absent (for example before it is created), in which case
                    // the raw name token is shown.
                    bestName = Localization.instance != null
                        ? Localization.instance.Localize(item.m_shared.m_name)
                        : item.m_shared.m_name;
                }
            }

            // Example: only a broken tier 2 pickaxe and minToolTier 1 leaves best at -1 with
            // foundBroken true, giving the broken message; a broken tier 0 pickaxe against
            // minToolTier 2 leaves foundBroken false and gives the no-pickaxe message.
            if (best == -1)
            {
                failReason = foundBroken
                    ? "Кирка в инвентаре сломана!"
                    : "В инвентаре нет кирки!";
                return false;
            }

            // Example: best is a tier 1 pickaxe and minToolTier is 2, so the message names the
            // tier 2 requirement and the carried item.
            if (best < minToolTier)
            {
                failReason = $"Требуется {GetPickaxeTierName(minToolTier)} (в инвентаре: {bestName})";
                return false;
            }

            // At least one working pickaxe has a tier at or above the minimum.
            return true;
        }

        /// <summary>
        /// Скалярная проверка наличия топора. skillType == Axes (7) или damages.m_chop > 0,
        /// исключая инструменты с damages.m_pickaxe > 0 (чтобы кирки не считались топорами).
        /// </summary>
        public static bool HasAxe(Player player, int minToolTier, out string failReason)
        {
            // Same scan as HasPickaxe with axe detection; failReason is null on success.
            failReason = null;
            if (player == null || player.GetInventory() == null)
            {
                failReason = "Инвентарь недоступен";
                return false;
            }

            // -1 means no usable axe was found yet.
            int best = -1;
            string bestName = null;
            bool foundBroken = false;

            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;

                // An item counts as an axe when its skill is Axes or it deals any chop damage.
                bool isAxe = item.m_shared.m_skillType == Skills.SkillType.Axes ||
                             item.m_shared.m_damages.m_chop > 0f;
                if (!isAxe) continue;
                // This check runs after the axe test, so even an item whose skill type is Axes is
                // rejected once it carries pickaxe damage.
                if (item.m_shared.m_damages.m_pickaxe > 0f) continue; // skip pickaxes that carry some chop damage

                // Broken axes only influence which failure message is chosen.
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    if (item.m_shared.m_toolTier >= minToolTier) foundBroken = true;
                    continue;
                }

                // Keeps the highest usable tier and the name of the first item reaching it.
                if (item.m_shared.m_toolTier > best)
                {
                    best = item.m_shared.m_toolTier;
                    bestName = Localization.instance != null
                        ? Localization.instance.Localize(item.m_shared.m_name)
                        : item.m_shared.m_name;
                }
            }

            // Example: a single broken tier 1 axe against tier 0 sets foundBroken and gives the
            // broken-axe message.
            if (best == -1)
            {
                failReason = foundBroken
                    ? "Топор в инвентаре сломан!"
                    : "В инвентаре нет топора!";
                return false;
            }

            // Usable axes exist but none reaches the requested tier; the message cites the best
            // one carried.
            if (best < minToolTier)
            {
                failReason = $"Требуется {GetAxeTierName(minToolTier)} (в инвентаре: {bestName})";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Минимальный урон рубки по нужному тиру топора (в урон за удар).
        /// </summary>
        public static float GetMinAxeChopDamage(int toolTier)
        {
            // Per-tier chop damage used as the divisor when estimating how many swings a target
            // would take, which becomes the WoodCutting XP. Example: a tier 1 log with 200 health
            // gives 200 / 40 = 5 XP; tier 4 and above share 70.
            switch (toolTier)
            {
                case 0: return 20f;
                case 1: return 40f;
                case 2: return 50f;
                case 3: return 60f;
                default: return 70f; // tier 4+
            }
        }

        /// <summary>
        /// Минимальный урон добычи по нужному тиру кирки (в урон за удар).
        /// </summary>
        public static float GetMinPickaxeDamage(int toolTier)
        {
            // Per-tier pickaxe damage, the divisor for Pickaxes XP in the ore blast. Example: a
            // tier 2 rock with 100 health gives 100 / 33, about 3.03 XP per chunk.
            switch (toolTier)
            {
                case 0: return 18f;
                case 1: return 25f;
                case 2: return 33f;
                case 3: return 42f;
                default: return 55f; // tier 4+
            }
        }

        #endregion

        #region 1. Призрачный топор (Spectral Axe)

        /// <summary>
        /// Метают призрачный топор-снаряд в направлении взгляда, который летит до 15м перед игроком и поражает все деревья на пути.
        /// Радиус зацепа зависит от уровня рубки: 5м, с Lv 55+ — 10м.
        /// Деревья получают урон, затем игрок получает пропорциональный XP WoodCutting.
        /// Требуется минимум каменный/кремниевый топор (tier 0) в инвентаре.
        /// </summary>
        public static void CastSpectralAxe(Player player)
        {
            // Tier 0 accepts any working axe here; each tree's own tier is checked again when the
            // projectile reaches it.
            if (!HasAxe(player, 0, out var axeFailReason))
            {
                player.Message(MessageHud.MessageType.Center, axeFailReason);
                return;
            }

            // Effective level comes from the plugin; below 10 the cast stops with a message and
            // costs nothing.
            float skillLvl = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skills.SkillType.WoodCutting);
            if (skillLvl < 10f)
            {
                player.Message(MessageHud.MessageType.Center, $"Требуется 10 ур. Рубки леса (текущий: {skillLvl})");
                return;
            }

            // Example: level 40 costs 15 stamina with a 5 m sweep; level 60 costs 15 with 10 m;
            // level 80 costs 5 with 10 m.
            float staminaCost = skillLvl >= 75f ? 5f : (skillLvl >= 35f ? 15f : 25f);
            float sweepRadius = skillLvl >= 55f ? 10f : 5f;

            // Only a check; the stamina is taken later in the routine at the first tree actually
            // hit.
            if (!RunescapeMagicPlugin.HasResources(player, staminaCost, 0f))
                return;

            // The mode is read once at cast time and passed in, so switching modes mid-flight does
            // not change what this throw hits.
            RunescapeMagicPlugin.Instance.StartCoroutine(
                SpectralAxeProjectileRoutine(player, sweepRadius, staminaCost, SpellModeManager.GetCurrentMode(SpellType.SpectralAxe))
            );
        }

        /// <summary>
        /// Tree-type Destructible of a collider that is not a TreeBase tree: a stump (stub = true) or
        /// a bush, sapling or old trunk (stub = false); otherwise null.
        /// </summary>
        private static Destructible GetTreeDestructible(Collider col, bool stub)
        {
            // Only Tree-type destructibles without a TreeBase above them qualify, since TreeBase
            // trees are handled directly by the axe sweep.
            Destructible d = col.GetComponentInParent<Destructible>();
            if (d == null || d.GetDestructibleType() != DestructibleType.Tree || d.GetComponentInParent<TreeBase>() != null) return null;
            string name = Utils.GetPrefabName(d.gameObject).ToLowerInvariant();
            // A name counts as a stump when it is a key of the stump index or contains "stub"; the
            // destructible is returned only when that verdict equals the stub argument. Example:
            // "stub_fir" is returned for stub = true and rejected for stub = false, while a bush
            // whose name has neither is returned only for stub = false.
            return (StubToTreePrefab.ContainsKey(name) || name.Contains("stub")) == stub ? d : null;
        }

        /// <summary>
        /// Moves the axe along the ground each frame, damages every qualifying tree or bush inside
        /// the sweep sphere once, and charges stamina at the first such target; when the range is
        /// used up the visual is removed and an empty throw reports a miss.
        /// </summary>
        private static IEnumerator SpectralAxeProjectileRoutine(Player player, float radius, float staminaCost, int mode)
        {
            // Falls back to the player's transform when no game camera exists, so the throw still
            // has a direction.
            Transform camT = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            const float travelSpeed = 12f;
            const float maxRange = 15f;

            // Starts 1.2 m ahead of the eye. The direction is flattened to horizontal; when the
            // player looks almost straight up or down the flattened vector is near zero, so the
            // player's facing is used instead.
            Vector3 currentPos = player.GetEyePoint() + camT.forward * 1.2f;
            Vector3 direction = camT.forward;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) direction = player.transform.forward;
            direction.Normalize();

            // Align to ground
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(currentPos, out float launchGroundY))
                currentPos.y = launchGroundY + 1.4f;

            // hitTrees holds each target once for the whole flight, because the sphere overlaps
            // the same trees on many consecutive frames.
            float traveled = 0f;
            HashSet<MonoBehaviour> hitTrees = new HashSet<MonoBehaviour>();
            bool resourcesConsumed = false;

            // The visual is purely local; hits are driven by the sphere position, not by the
            // model.
            GameObject visualAxe = CreateSpectralAxeVisual(currentPos);

            // Launch sound
            if (ZNetScene.instance != null)
            {
                GameObject launchSfx = ZNetScene.instance.GetPrefab("sfx_axe_swing");
                if (launchSfx != null)
                    UnityEngine.Object.Instantiate(launchSfx, currentPos, Quaternion.identity);
            }

            // At 12 m/s the 15 m path takes about 1.25 s; distance grows with deltaTime, so the
            // range does not depend on frame rate.
            while (traveled < maxRange)
            {
                float moveDist = travelSpeed * Time.deltaTime;
                currentPos += direction * moveDist;
                traveled += moveDist;

                // Follow ground smoothly
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(currentPos, out float curGroundY))
                {
                    // Lerp with deltaTime times 10 eases the height toward ground plus 1.4 m
                    // instead of snapping; at 60 fps each frame closes about one sixth of the gap.
                    currentPos.y = Mathf.Lerp(currentPos.y, curGroundY + 1.4f, Time.deltaTime * 10f);
                }

                if (visualAxe != null)
                {
                    visualAxe.transform.position = currentPos;
                    // Spins 900 degrees per second around world up; the hit logic does not depend
                    // on it.
                    visualAxe.transform.Rotate(Vector3.up, 900f * Time.deltaTime, Space.World);
                }

                // Sweep trees in path radius — bypasses Raycast so trunk surface can't block it
                Collider[] hits = Physics.OverlapSphere(currentPos, radius);
                // OverlapSphere runs every frame at the current position, so the sweep covers a
                // band about twice the radius wide along the path.
                foreach (Collider col in hits)
                {
                    if (col == null) continue;

                    // Mode 1 (bush cutter) hits bushes, saplings and old trunks instead of trees.
                    TreeBase tb = mode == 1 ? null : col.GetComponentInParent<TreeBase>();
                    Destructible brush = mode == 1 ? GetTreeDestructible(col, false) : null;
                    // TreeBase and the bush Destructible are both MonoBehaviours, so one hash set
                    // holds either kind; the tier falls back to 0 when neither was found, and such
                    // a collider is then skipped because target is null.
                    MonoBehaviour target = tb != null ? tb : (MonoBehaviour)brush;
                    int tier = tb != null ? tb.m_minToolTier : brush != null ? brush.m_minToolTier : 0;
                    // Already-hit targets are ignored on later frames.
                    if (target != null && !hitTrees.Contains(target))
                    {
                        // Skip trees the player's axe can't chop (m_minToolTier).
                        if (!HasAxe(player, tier, out _)) continue;

                        // The cost is taken only at the first target the player's axe can chop; if
                        // every overlapped tree is above the axe's tier, nothing is charged.
                        if (!resourcesConsumed)
                        {
                            resourcesConsumed = true;
                            RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, 0f);
                        }

                        // Recorded before damage so the same tree is not hit again next frame even
                        // if it survives.
                        hitTrees.Add(target);

                        // High raw chop damage to guarantee breaking any tree tier
                        HitData hit = new HitData();
                        // Chop damage of 999 with tool tier 10 is applied directly through
                        // IDestructible.Damage instead of simulating swings.
                        hit.m_damage.m_chop = 999f;
                        hit.m_point = col.bounds.center;
                        hit.m_toolTier = 10; // Allow breaking Yggdrasil / Mistlands trees
                        hit.SetAttacker(player);

                        // Proportional XP: estimated number of chops with the minimal tool for this tree
                        float minRequiredChopDamage = SpellMechanics.GetMinAxeChopDamage(tier);
                        // Example: a tier 0 bush with 40 health gives 40 / 20 = 2 XP; a tier 1
                        // tree with 200 health gives 5; Max keeps the award at 1 or more for weak
                        // targets such as saplings.
                        float estimatedChops = Mathf.Max(1f, (tb != null ? tb.m_health : brush.m_health) / minRequiredChopDamage);

                        ((IDestructible)target).Damage(hit);

                        player.RaiseSkill(Skills.SkillType.WoodCutting, estimatedChops);
                    }
                }

                // One movement and sweep per frame.
                yield return null;
            }

            // The visual is destroyed once the full range is travelled; there is no early stop on
            // impact.
            if (visualAxe != null) UnityEngine.Object.Destroy(visualAxe);

            // Player is re-checked because it can be gone after the flight; the miss message
            // depends on the mode.
            if (hitTrees.Count == 0 && player != null)
            {
                player.Message(MessageHud.MessageType.Center, mode == 1 ? "Призрачный топор не поразил ни одного куста!" : "Призрачный топор не поразил ни одного дерева!");
            }
        }

        /// <summary>
        /// Builds a local, non-networked projectile visual: a scaled copy of an item model
        /// reoriented to spin flat around its handle, tinted with glowing materials, with a
        /// blade-tip trail and a point light on the root.
        /// </summary>
        private static GameObject CreateSpectralAxeVisual(Vector3 startPos)
        {
            // The root only carries the light and holds the model; its position is moved each
            // frame by the projectile routine.
            GameObject go = new GameObject("SpectralAxeProjectile");
            go.transform.position = startPos;
            go.transform.rotation = Quaternion.identity;

            // Use the vanilla item model as the visual.
            GameObject axePrefab = ObjectDB.instance != null 
                ? (ObjectDB.instance.GetItemPrefab("BattleaxeCrystal") ?? ObjectDB.instance.GetItemPrefab("AxeBronze")) 
                : null;

            // If neither item prefab exists, the model, materials and trail are all skipped and
            // only the light is shown.
            if (axePrefab != null)
            {
                // The "attach" child is used when present, otherwise the whole item prefab is
                // copied.
                Transform attachTransform = axePrefab.transform.Find("attach");
                // The copy is activated explicitly so its renderers show.
                GameObject axeModel = UnityEngine.Object.Instantiate(attachTransform != null ? attachTransform.gameObject : axePrefab);
                axeModel.SetActive(true);

                // Strip all colliders and components
                foreach (Collider col in axeModel.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                // Colliders, rigidbody, item-drop and network-view components are removed with
                // DestroyImmediate, so they are gone from the copy in the same frame and it
                // neither collides, falls nor behaves as an item.
                if (axeModel.TryGetComponent<Rigidbody>(out var rigidBody)) UnityEngine.Object.DestroyImmediate(rigidBody);
                if (axeModel.TryGetComponent<ItemDrop>(out var itemDrop)) UnityEngine.Object.DestroyImmediate(itemDrop);
                if (axeModel.TryGetComponent<ZNetView>(out var netView)) UnityEngine.Object.DestroyImmediate(netView);

                // 1) Gather vertices of all meshes
                var allVerts = new List<Vector3>();
                // Vertices of every MeshFilter and SkinnedMeshRenderer are converted through world
                // space into the copy's own local space, so the bounding box below ignores how the
                // child meshes are nested.
                foreach (var mf in axeModel.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf != null && mf.sharedMesh != null)
                    {
                        var verts = mf.sharedMesh.vertices;
                        var meshT = mf.transform;
                        for (int i = 0; i < verts.Length; i++)
                        {
                            Vector3 worldV = meshT.TransformPoint(verts[i]);
                            Vector3 localV = axeModel.transform.InverseTransformPoint(worldV);
                            allVerts.Add(localV);
                        }
                    }
                }
                foreach (var smr in axeModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr != null && smr.sharedMesh != null)
                    {
                        var verts = smr.sharedMesh.vertices;
                        var meshT = smr.transform;
                        for (int i = 0; i < verts.Length; i++)
                        {
                            Vector3 worldV = meshT.TransformPoint(verts[i]);
                            Vector3 localV = axeModel.transform.InverseTransformPoint(worldV);
                            allVerts.Add(localV);
                        }
                    }
                }

                // 2) Stand-alone model holder parent so child meshes always follow correctly
                GameObject modelHolder = new GameObject("ModelHolder");
                // worldPositionStays false makes the holder's local transform relative to the
                // root, which the pivot math relies on.
                modelHolder.transform.SetParent(go.transform, false);

                // Scale factor 2.5x for massive floating battleaxe
                float standaloneScale = 2.5f;
                // Default trail offset, kept only when no vertices were found.
                Vector3 bladeTrailPos = new Vector3(0.5f, 0f, 0f);

                // Orientation and pivot are derived from the vertex bounding box only when mesh
                // data exists.
                if (allVerts.Count > 0)
                {
                    // Component-wise min and max over all vertices give the box corners in the
                    // copy's local space.
                    var min = allVerts[0];
                    var max = allVerts[0];
                    for (int i = 1; i < allVerts.Count; i++)
                    {
                        min = Vector3.Min(min, allVerts[i]);
                        max = Vector3.Max(max, allVerts[i]);
                    }
                    Vector3 diff = max - min;

                    // Find axis of length, width (thickness), depth
                    int lengthAxis = 0;
                    // The length axis is the largest extent. Example: extents (0.2, 1.5, 0.6) give
                    // length y, the next test picks width x as the smallest, and depth becomes 3
                    // minus 1 minus 0, which is z.
                    if (diff.y > diff.x && diff.y >= diff.z) lengthAxis = 1;
                    else if (diff.z > diff.x && diff.z > diff.y) lengthAxis = 2;

                    // The width axis is the smallest extent, the thinnest side of the model.
                    int widthAxis = 0;
                    if (diff.y < diff.x && diff.y <= diff.z) widthAxis = 1;
                    else if (diff.z < diff.x && diff.z < diff.y) widthAxis = 2;

                    // Axis indices are 0, 1 and 2, so the depth axis is the one that is neither
                    // length nor width.
                    int depthAxis = 3 - lengthAxis - widthAxis;

                    // Midpoints of the box along length and width.
                    float midLength = (min[lengthAxis] + max[lengthAxis]) * 0.5f;
                    float midWidth = (min[widthAxis] + max[widthAxis]) * 0.5f;

                    // Vertices in the lower 45 % along the length are treated as the handle;
                    // averaging their depth puts the pivot on the handle line instead of the box
                    // centre, which the blade pulls sideways. Example: length from 0 to 1.5 gives
                    // a cut at 0.675.
                    float handleStart = min[lengthAxis] + diff[lengthAxis] * 0.45f;
                    float sumHandleDepth = 0f;
                    int countHandle = 0;
                    for (int vIdx = 0; vIdx < allVerts.Count; vIdx++)
                    {
                        Vector3 v = allVerts[vIdx];
                        float axisVal = lengthAxis == 1 ? v.y : (lengthAxis == 0 ? v.x : v.z);
                        if (axisVal <= handleStart)
                        {
                            float depVal = depthAxis == 1 ? v.y : (depthAxis == 0 ? v.x : v.z);
                            sumHandleDepth += depVal;
                            countHandle++;
                        }
                    }
                    // With no vertices in that band the depth midpoint of the box is used.
                    float pivotDepth = countHandle > 0 ? (sumHandleDepth / countHandle) : (min[depthAxis] + max[depthAxis]) * 0.5f;

                    // Unscaled local offset
                    Vector3 unscaledOffset = Vector3.zero;
                    // The unscaled pivot combines mid-length, mid-width and handle depth, each on
                    // its own axis.
                    if (lengthAxis == 0) unscaledOffset.x = midLength;
                    else if (lengthAxis == 1) unscaledOffset.y = midLength;
                    else unscaledOffset.z = midLength;

                    if (widthAxis == 0) unscaledOffset.x = midWidth;
                    else if (widthAxis == 1) unscaledOffset.y = midWidth;
                    else unscaledOffset.z = midWidth;

                    if (depthAxis == 0) unscaledOffset.x = pivotDepth;
                    else if (depthAxis == 1) unscaledOffset.y = pivotDepth;
                    else unscaledOffset.z = pivotDepth;

                    // Unit vector of the thinnest axis, later rotated onto world up.
                    Vector3 widthAxisVec = Vector3.zero;
                    if (widthAxis == 0) widthAxisVec = Vector3.right;
                    else if (widthAxis == 1) widthAxisVec = Vector3.up;
                    else widthAxisVec = Vector3.forward;

                    // Turning the thin axis to up lays the blade plane horizontal, so spinning
                    // around world up in the routine turns it like a disc.
                    Quaternion rot = Quaternion.FromToRotation(widthAxisVec, Vector3.up);
                    modelHolder.transform.localRotation = rot;
                    // The holder is shifted by minus the rotated, scaled pivot so the pivot lands
                    // at the root's origin. Example: pivot (0, 0.75, 0.02) at scale 2.5 becomes
                    // (0, 1.875, 0.05) before rotation and negation.
                    modelHolder.transform.localPosition = -(rot * (unscaledOffset * standaloneScale));

                    // The model sits at the holder's origin with the 2.5 scale; the pivot was
                    // measured on unscaled vertices, which is why the holder offset above
                    // multiplies by the same scale.
                    axeModel.transform.SetParent(modelHolder.transform, false);
                    axeModel.transform.localPosition = Vector3.zero;
                    axeModel.transform.localRotation = Quaternion.identity;
                    axeModel.transform.localScale = Vector3.one * standaloneScale;

                    // Find blade trail local position
                    float maxDist = 0f;
                    // The blade tip is taken as the vertex farthest from the pivot; comparing
                    // squared distances gives the same winner without square roots.
                    Vector3 bladeLocalPos = unscaledOffset;
                    for (int i = 0; i < allVerts.Count; i++)
                    {
                        float dist = (allVerts[i] - unscaledOffset).sqrMagnitude;
                        if (dist > maxDist)
                        {
                            maxDist = dist;
                            bladeLocalPos = allVerts[i];
                        }
                    }
                    // The tip stays in the copy's local space; the trail is parented to the copy,
                    // so the 2.5 scale applies to it as well.
                    bladeTrailPos = bladeLocalPos;
                }
                else
                {
                    // Fallback
                    modelHolder.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    // Without mesh data a fixed 90 degree roll and a pull-back of 0.4 times the
                    // scale (1 m) are used.
                    modelHolder.transform.localPosition = new Vector3(0f, 0f, -0.4f * standaloneScale);
                    axeModel.transform.SetParent(modelHolder.transform, false);
                    axeModel.transform.localPosition = Vector3.zero;
                    axeModel.transform.localRotation = Quaternion.identity;
                    axeModel.transform.localScale = Vector3.one * standaloneScale;
                }

                // Apply intense crystal cyan glowing material
                Shader crystalShader = Shader.Find("Legacy Shaders/Transparent/Specular") ?? Shader.Find("Standard") ?? Shader.Find("Custom/Lit");
                // The shader is tried in order; if none is found, each new material reuses the
                // shader of the material it replaces.
                Color crystalColor = new Color(0.2f, 1.0f, 0.85f, 0.65f);
                // Every slot of every MeshRenderer gets a fresh material with the translucent
                // colour and emission, and the array is assigned back as a whole.
                foreach (var mr in axeModel.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material[] mats = new Material[mr.materials.Length];
                    for (int j = 0; j < mats.Length; j++)
                    {
                        Material glowingMat = new Material(crystalShader ?? mr.materials[j].shader);
                        glowingMat.color = crystalColor;
                        glowingMat.EnableKeyword("_EMISSION");
                        // The emission colour is multiplied by 2.2 so its components exceed 1 and
                        // read as a glow.
                        glowingMat.SetColor("_EmissionColor", new Color(0.15f, 0.85f, 0.7f) * 2.2f);
                        mats[j] = glowingMat;
                    }
                    mr.materials = mats;
                }

                // Add Trail Renderer to the blade tip
                GameObject trailGo = new GameObject("BladeTrail");
                // The trail is a child of the model, so it follows the spin and traces the tip.
                trailGo.transform.SetParent(axeModel.transform, false);
                trailGo.transform.localPosition = bladeTrailPos;

                TrailRenderer tr = trailGo.AddComponent<TrailRenderer>();
                // The trail lasts 0.25 s and tapers from 0.4 to zero width.
                tr.time = 0.25f;
                tr.startWidth = 0.4f;
                tr.endWidth = 0f;

                // Without any of these shaders the trail keeps its default material.
                Shader trailShader = Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply");
                if (trailShader != null)
                    tr.material = new Material(trailShader);

                // The colour fades from cyan-green to fully transparent blue along the trail.
                tr.startColor = new Color(0.2f, 1.0f, 0.85f, 0.8f);
                tr.endColor = new Color(0.1f, 0.5f, 1.0f, 0f);
            }

            // Glowing cyan-green magic dot light
            Light dot = go.AddComponent<Light>();
            // The light sits on the root and is added whether or not a model was built; no shadows
            // are cast.
            dot.color = new Color(0.2f, 1f, 0.85f);
            dot.range = 7f;
            dot.intensity = 2.2f;
            dot.shadows = LightShadows.None;

            return go;
        }

        #endregion

        #region 2. Размашистый осколок (Splinter Arc)

        /// <summary>
        /// Закидывает бомбу-осколок на выбранную точку, которая летит до 35м перед игроком и вызывает массовый распил бревен в радиусе 10/15/25м.
        /// Требуется минимум каменный/кремниевый топор (tier 0) в инвентаре.
        /// </summary>
        public static void CastSplinter(Player player)
        {
            // Any working axe starts the cast; each log's own tier is checked at impact.
            if (!HasAxe(player, 0, out var axeFailReason))
            {
                player.Message(MessageHud.MessageType.Center, axeFailReason);
                return;
            }

            float skillLvl = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skills.SkillType.WoodCutting);
            // Below level 25 the cast stops with a message and costs nothing.
            if (skillLvl < 25f)
            {
                player.Message(MessageHud.MessageType.Center, $"Требуется 25 ур. Рубки леса (текущий: {skillLvl})");
                return;
            }

            // Dynamic radius by level: below Lv 35 (10m), Lv 35 (15m), Lv 90 (25m)
            float logsRadius = skillLvl >= 90f ? 25f : (skillLvl >= 35f ? 15f : 10f);
            // Example: level 30 gives 10 m, 25 stamina and 10 health in area mode; level 60 gives
            // 15 m, 25 stamina and no health; level 95 gives 25 m and 15 stamina.
            float simpleStaminaCost = skillLvl >= 75f ? 15f : 25f;
            // Mode 1 (aimed) costs no health.
            bool aimed = SpellModeManager.GetCurrentMode(SpellType.Splinter) == 1;
            // Health is charged only in area mode below level 55.
            float simpleHealthCost = aimed || skillLvl >= 55f ? 0f : 10f;

            // Only a check; payment happens at the first chopped log.
            if (!RunescapeMagicPlugin.HasResources(player, simpleStaminaCost, simpleHealthCost))
                return;

            // The callback runs when the projectile lands; hitCol is null when the flight ended
            // without a target.
            LaunchMagicProjectile(player, MaxProjectileRange, delegate (Vector3 impactPoint, Collider hitCol)
            {
                // Mode 1: only the log or stump the projectile hit.
                if (aimed)
                {
                    // Aimed mode passes the struck collider, so DamageLogsInRadius works on that
                    // collider alone; the zero radius is unused and no health is charged. A null
                    // collider or one that is not a choppable log or stump shows the miss message.
                    bool consumed = false;
                    if (hitCol == null || DamageLogsInRadius(player, impactPoint, 0f, simpleStaminaCost, 0f, ref consumed, hitCol) == 0)
                        player.Message(MessageHud.MessageType.Center, "Под прицелом нет бревна или пня!");
                    return;
                }
                // Area mode hands off to a two-wave routine centred on the impact point.
                RunescapeMagicPlugin.Instance.StartCoroutine(
                    SplinterRoutine(player, impactPoint, logsRadius, simpleStaminaCost, simpleHealthCost)
                );
            });
        }

        /// <summary>
        /// Splits logs in two waves at the same centre, a second apart, the second 2 m wider,
        /// sharing one charge flag between them.
        /// </summary>
        private static IEnumerator SplinterRoutine(Player player, Vector3 center, float radius, float staminaCost, float healthCost)
        {
            // Shared by reference with both waves so the cost is taken at most once.
            bool resourcesConsumed = false;

            // Wave 1: on impact
            int logsHit = DamageLogsInRadius(player, center, radius, staminaCost, healthCost, ref resourcesConsumed);

            // The pause gives trees felled by the first wave time to drop their logs into reach.
            yield return new WaitForSeconds(1.0f);

            // Wave 2: one second later, slightly wider, catches freshly fallen logs
            DamageLogsInRadius(player, center, radius + 2f, staminaCost, healthCost, ref resourcesConsumed);

            // logsHit counts only the first wave; the miss message appears only when that wave
            // found nothing and neither wave charged, so logs found only by the second wave charge
            // the player and suppress it.
            if (logsHit == 0 && !resourcesConsumed && player != null)
            {
                player.Message(MessageHud.MessageType.Center, "В выбранной зоне нет упавших бревен!");
            }
        }

        /// <summary>
        /// The charge flag is passed by reference so the cost is taken only once across both waves,
        /// at the first log the player's axe can chop. With an aimed collider only its log or stump is split.
        /// </summary>
        private static int DamageLogsInRadius(Player player, Vector3 center, float radius, float staminaCost, float healthCost, ref bool resourcesConsumed, Collider aimed = null)
        {
            // With an aimed collider the sphere is skipped and radius is ignored.
            Collider[] hits = aimed != null ? new[] { aimed } : Physics.OverlapSphere(center, radius);
            HashSet<MonoBehaviour> foundLogs = new HashSet<MonoBehaviour>();

            foreach (Collider col in hits)
            {
                if (col == null) continue;

                TreeLog tl = col.GetComponentInParent<TreeLog>();
                // Stumps are considered only for an aimed collider; area waves touch TreeLog
                // pieces only.
                Destructible stub = tl == null && aimed != null ? GetTreeDestructible(col, true) : null;
                MonoBehaviour target = tl != null ? tl : (MonoBehaviour)stub;
                // Tier comes from the log or stump and is 0 when neither was found.
                int tier = tl != null ? tl.m_minToolTier : stub != null ? stub.m_minToolTier : 0;
                if (target != null && !foundLogs.Contains(target))
                {
                    // Skip logs the player's axe can't chop yet.
                    if (!HasAxe(player, tier, out _)) continue;

                    // Charging happens at the first log the player's axe can chop.
                    if (!resourcesConsumed)
                    {
                        resourcesConsumed = true;
                        RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, healthCost);
                    }

                    // Added before damage so one log split by several colliders is hit once per
                    // call.
                    foundLogs.Add(target);

                    HitData hit = new HitData();
                    // Chop 999 with tool tier 10 is applied in a single Damage call.
                    hit.m_damage.m_chop = 999f;
                    hit.m_point = col.bounds.center;
                    hit.m_toolTier = 10;
                    hit.SetAttacker(player);

                    // Proportional XP calculation for the fallen log chop
                    float minRequiredChopDamage = SpellMechanics.GetMinAxeChopDamage(tier);
                    // Example: a tier 2 log with 150 health gives 150 / 50 = 3 WoodCutting XP, and
                    // at least 1.
                    float estimatedChops = Mathf.Max(1f, (tl != null ? tl.m_health : stub.m_health) / minRequiredChopDamage);

                    ((IDestructible)target).Damage(hit);

                    player.RaiseSkill(Skills.SkillType.WoodCutting, estimatedChops);
                }
            }

            // The count covers only targets that passed the axe check and were damaged in this
            // call.
            return foundLogs.Count;
        }

        #endregion

        #region 3. Геомагнитный разлом (Ore Blast)

        /// <summary>
        /// Update field-mesh of MineRock5 to reflect actual health. Wraps private MineRock5.UpdateMesh().
        /// </summary>
        public static void ForceUpdateMineRock5(MineRock5 mineRock5)
        {
            // Calls the cached private UpdateMesh; if the method was not found, the ?. skips it.
            // Exceptions from the call are logged as warnings and not rethrown.
            if (mineRock5 == null) return;
            try
            {
                _mr5UpdateMeshMethod?.Invoke(mineRock5, null);
            }
            catch (Exception ex)
            {
                RunescapeMagicPlugin.Log.LogWarning($"[MineRock5] Ошибка принудительного обновления меша: {ex}");
            }
        }

        /// <summary>
        /// Spawns a short flash light plus rock-destroy visual and sound prefabs at the blast
        /// centre; every failure is swallowed so effects never stop the blast.
        /// </summary>
        private static void SpawnExplosionEffect(Vector3 center, float radius)
        {
            try
            {
                GameObject flash = new GameObject("OreBlastFlash") { transform = { position = center } };
                Light l = flash.AddComponent<Light>();
                l.color = new Color(1f, 0.65f, 0.2f);
                l.intensity = 4.5f;
                // Light range is 1.5 times the radius with an 8 m floor: radius 0 and radius 4
                // both give 8 m, radius 6 gives 9 m. The flash object is destroyed after 0.35 s.
                l.range = Mathf.Max(radius * 1.5f, 8f);
                UnityEngine.Object.Destroy(flash, 0.35f);

                if (ZNetScene.instance != null)
                {
                    // Each prefab has a fallback name; if both are missing that effect is skipped.
                    GameObject hitFx = ZNetScene.instance.GetPrefab("vfx_rock_destroyed") ?? ZNetScene.instance.GetPrefab("vfx_stone_destroyed");
                    if (hitFx != null)
                        UnityEngine.Object.Instantiate(hitFx, center, Quaternion.identity);

                    GameObject hitSfx = ZNetScene.instance.GetPrefab("sfx_rock_destroyed") ?? ZNetScene.instance.GetPrefab("sfx_stone_destroyed");
                    if (hitSfx != null)
                        UnityEngine.Object.Instantiate(hitSfx, center, Quaternion.identity);
                }
            }
            catch { }
        }

        /// <summary>
        /// Ore Blast: Orange mining charge flying 35m away, dealing damage in radius (2/4/6m) to drop mining rock node loot.
        /// </summary>
        public static void CastOreBlast(Player player)
        {
            // Any working pickaxe starts the cast; per-target tool tiers and level gates are
            // applied in CanMineOre.
            if (!HasPickaxe(player, 0, out var pickFailReason))
            {
                player.Message(MessageHud.MessageType.Center, pickFailReason);
                return;
            }

            float skillLvl = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skills.SkillType.Pickaxes);
            // Example: level 40 gives radius 4 and 25 stamina, mode 1 halves that to radius 2 and
            // ceil(12.5) = 13 stamina; level 60 gives radius 4 and 10 stamina, mode 1 gives 2 and
            // 5; mode 2 uses radius 0 and 5 or 15 stamina.
            float blastRadius = skillLvl >= 75f ? 6f : (skillLvl >= 35f ? 4f : 2f);
            float simpleStaminaCost = skillLvl >= 55f ? 10f : 25f;
            // Mode 1: half radius and half cost (rounded up); mode 2: only the struck vein (radius 0).
            int mode = SpellModeManager.GetCurrentMode(SpellType.OreBlast);
            if (mode == 1) { blastRadius *= 0.5f; simpleStaminaCost = Mathf.Ceil(simpleStaminaCost * 0.5f); }
            else if (mode == 2) { blastRadius = 0f; simpleStaminaCost = skillLvl >= 55f ? 5f : 15f; }

            // Only a check; the wave routine charges once it has found something to break.
            if (!RunescapeMagicPlugin.HasResources(player, simpleStaminaCost, 0f))
                return;

            LaunchMagicProjectile(player, MaxProjectileRange, delegate (Vector3 impactPoint, Collider hitCol)
            {
                // skillLvl and the mode-adjusted cost are captured at cast time and used at
                // impact.
                RunescapeMagicPlugin.Instance.StartCoroutine(
                    OreBlastWaveRoutine(player, impactPoint, blastRadius, skillLvl, hitCol, simpleStaminaCost)
                );
            });
        }

        // Detects whether a destructible is a growable plant/crop/vegetation (not a mineable ore vein).
        private static bool IsVegetation(IDestructible destructible, GameObject rootObj, string prefabName)
        {
            // Tree-type destructibles always count as vegetation; otherwise the lowercased prefab
            // name is searched for plain substrings, so any name containing one of these words,
            // whatever the object, is left to the harvest spells.
            if (destructible != null && destructible.GetDestructibleType() == DestructibleType.Tree)
                return true;

            if (string.IsNullOrEmpty(prefabName)) return false;

            return prefabName.Contains("bush") || prefabName.Contains("shrub") || prefabName.Contains("berry") ||
                   prefabName.Contains("flower") || prefabName.Contains("grass") || prefabName.Contains("plant") ||
                   prefabName.Contains("stub") || prefabName.Contains("branch") || prefabName.Contains("tree") ||
                   prefabName.Contains("vine") || prefabName.Contains("reed") || prefabName.Contains("carrot") ||
                   prefabName.Contains("turnip") || prefabName.Contains("onion") || prefabName.Contains("barley") ||
                   prefabName.Contains("flax") || prefabName.Contains("dandelion") || prefabName.Contains("mushroom") ||
                   prefabName.Contains("cloudberry") || prefabName.Contains("blueberry") || prefabName.Contains("raspberry") ||
                   prefabName.Contains("sapling") || prefabName.Contains("vines");
        }

        /// <summary>
        /// Runs in two phases. It first lists every breakable chunk near the impact as a deferred
        /// action without touching anything. Only if the list is non-empty does it charge, play
        /// effects and run the actions centre-outward in small batches, then refresh meshes and
        /// award XP.
        /// </summary>
        private static IEnumerator OreBlastWaveRoutine(Player player, Vector3 center, float radius, float skillLevel, Collider directHitCol, float staminaCost)
        {
            // Radius 0 (pickaxe mode): only the collider the projectile struck.
            Collider[] sphereHits = radius > 0f ? Physics.OverlapSphere(center, radius) : new Collider[0];
            // The struck collider is appended when the sphere missed it, so radius 0 still has one
            // candidate; with no struck collider and radius 0 the list is empty.
            List<Collider> hitCols = new List<Collider>(sphereHits);
            if (directHitCol != null && !hitCols.Contains(directHitCol)) hitCols.Add(directHitCol);

            // Enumerate chosen damage actions FIRST; consume resources + spawn FX only after we know at least one chunk will be hit.
            List<BlastChunk> chosenChunks = new List<BlastChunk>();
            // One set per rock type lists each rock once even though many of its area colliders
            // overlap the sphere.
            HashSet<Destructible> processedDestructible = new HashSet<Destructible>();
            HashSet<MineRock5> processedMineRock5 = new HashSet<MineRock5>();
            HashSet<MineRock> processedMineRock = new HashSet<MineRock>();
            // Counts distinct rocks, not chunks; used for the final message.
            int rocksCount = 0;

            foreach (Collider col in hitCols)
            {
                if (col == null) continue;

                // Exclusion guard — never blast characters / AI / tameables.
                if (col.GetComponentInParent<Character>() != null) continue;
                // Anything under a character, AI or tameable is excluded before destructible
                // lookup.
                if (col.GetComponentInParent<BaseAI>() != null) continue;
                if (col.GetComponentInParent<MonsterAI>() != null) continue;
                if (col.GetComponentInParent<AnimalAI>() != null) continue;
                if (col.GetComponentInParent<Tameable>() != null) continue;

                IDestructible dest = col.GetComponentInParent<IDestructible>();
                // GetComponentInParent accepts the interface type; characters found this way are
                // excluded again.
                if (dest == null || dest is Character) continue;

                try
                {
                    // Exceptions from GetDestructibleType are ignored and the collider stays a
                    // candidate.
                    if (dest.GetDestructibleType() == DestructibleType.Character) continue;
                }
                catch { }

                // The prefab name is lowercased once for the keyword tests in IsVegetation and
                // CanMineOre.
                GameObject rootObj = ((MonoBehaviour)dest).gameObject;
                string prefabName = Utils.GetPrefabName(rootObj).ToLowerInvariant();

                // Trees and plants belong to the harvest spells, not to the blast.
                if (IsVegetation(dest, rootObj, prefabName)) continue;

                // Tool-tier + skill-level gate
                if (!CanMineOre(prefabName, skillLevel, player, dest, out string blockReason))
                {
                    // Only the struck collider reports why it was blocked; rocks merely inside the
                    // sphere fail silently so one cast does not flood the HUD.
                    if (col == directHitCol && !string.IsNullOrEmpty(blockReason))
                        player.Message(MessageHud.MessageType.Center, blockReason);
                    continue;
                }

                // MineRock5 (modular veins): enumerate per-chunk BEFORE the generic branch.
                if (dest is MineRock5 mineRock5)
                {
                    // The first collider of a rock enumerates all of its areas; later colliders of
                    // the same rock are skipped.
                    if (processedMineRock5.Contains(mineRock5)) continue;
                    processedMineRock5.Add(mineRock5);
                    rocksCount++;

                    if (mineRock5.m_hitAreas != null)
                    {
                        // Each area is checked separately so only the chunks inside the blast are
                        // chosen.
                        for (int i = 0; i < mineRock5.m_hitAreas.Count; i++)
                        {
                            var area = mineRock5.GetHitArea(i);
                            // Areas already at zero health are skipped.
                            if (area == null || area.m_health <= 0f) continue;

                            var chunkCol = area.m_collider;
                            // The area collider's centre is preferred; without a collider the
                            // stored bound offset from the rock's position is used.
                            Vector3 chunkPoint = chunkCol != null ? chunkCol.bounds.center : mineRock5.transform.position + area.m_bound.m_pos;
                            float dist = Vector3.Distance(center, chunkPoint);

                            // 0.8 m of slack widens the radius. Example: radius 2 includes a chunk
                            // centred 2.6 m away. Chunks whose collider was struck or overlapped
                            // are always included.
                            if (dist <= radius + 0.8f || (chunkCol != null && (chunkCol == directHitCol || hitCols.Contains(chunkCol))))
                            {
                                // The for-loop variable is one variable for the whole loop, so the
                                // index and position are copied into locals for the deferred
                                // closure to keep this iteration's values.
                                int chunkIndex = i;
                                Vector3 hitPos = chunkPoint;
                                // XP uses the rock's m_health with 50 as a fallback. Example: 100
                                // health on a tier 1 rock gives 100 / 25 = 4 XP per chunk.
                                float chunkHealth = mineRock5.m_health > 0f ? mineRock5.m_health : 50f;
                                float miningXpForChunk = Mathf.Max(1f, chunkHealth / SpellMechanics.GetMinPickaxeDamage(mineRock5.m_minToolTier));

                                // Single action zeroes the area, syncs it over RPC, spawns drops and cleans up when all areas are gone.
                                chosenChunks.Add(new BlastChunk
                                {
                                    Distance = dist,
                                    XpGain = miningXpForChunk,
                                    DestroyAction = delegate ()
                                    {
                                        // The action runs later, after earlier actions may have
                                        // destroyed the rock, so the rock, its all-destroyed flag
                                        // and the area health are checked again.
                                        if (mineRock5 == null || mineRock5.m_allDestroyed) return;
                                        if (area.m_health <= 0f) return;

                                        // A 9999 damage number is shown at the chunk.
                                        DamageText.instance?.ShowText(HitData.DamageModifier.Normal, hitPos, 9999f);

                                        // The area is zeroed locally first. With a valid network
                                        // view the owner is claimed, SaveHealth stores the health,
                                        // and the RPC tells every peer this area index is at zero.
                                        area.m_health = 0f;
                                        if (mineRock5.m_nview != null && mineRock5.m_nview.IsValid())
                                        {
                                            mineRock5.m_nview.ClaimOwnership();
                                            mineRock5.SaveHealth();
                                            mineRock5.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetAreaHealth", new object[] { chunkIndex, 0f });
                                        }
                                        // Disabling the area collider stops later rays and spheres
                                        // from finding it.
                                        if (chunkCol != null) chunkCol.gameObject.SetActive(false);
                                        mineRock5.m_destroyedEffect?.Create(hitPos, Quaternion.identity);
                                        // A drop list is rolled per area, and each item spawns 0.2
                                        // m above the chunk with up to 0.3 m of random jitter.
                                        if (mineRock5.m_dropItems != null)
                                        {
                                            foreach (var dropPrefab in mineRock5.m_dropItems.GetDropList())
                                            {
                                                Vector3 pos = hitPos + Vector3.up * 0.2f + UnityEngine.Random.insideUnitSphere * 0.3f;
                                                var inst = UnityEngine.Object.Instantiate(dropPrefab, pos, Quaternion.identity);
                                                if (inst != null)
                                                {
                                                    ItemDrop drop = inst.GetComponent<ItemDrop>();
                                                    if (drop != null) ItemDrop.OnCreateNew(drop.gameObject);
                                                }
                                            }
                                        }

                                        // Rebuild mesh after destroy so the broken area stops rendering.
                                        mineRock5.UpdateMesh();

                                        // The support check runs only when the rock enables it;
                                        // when every area is gone the rock is flagged and removed,
                                        // over the network when its view is valid.
                                        if (mineRock5.m_supportCheck) mineRock5.CheckSupport();
                                        if (mineRock5.AllDestroyed())
                                        {
                                            mineRock5.m_allDestroyed = true;
                                            if (mineRock5.m_nview != null && mineRock5.m_nview.IsValid()) mineRock5.m_nview.Destroy();
                                            else UnityEngine.Object.Destroy(mineRock5.gameObject);
                                        }
                                    }
                                });
                            }
                        }
                    }
                    // The rock is finished here and must not reach the generic Destructible
                    // branch.
                    continue;
                }

                // MineRock (legacy standalone ores): batch per chunk with full RPC manipulation.
                if (dest is MineRock mineRock)
                {
                    // Each legacy rock is enumerated once, on its first collider.
                    if (processedMineRock.Contains(mineRock)) continue;
                    processedMineRock.Add(mineRock);
                    rocksCount++;

                    if (mineRock.m_hitAreas != null)
                    {
                        for (int i = 0; i < mineRock.m_hitAreas.Length; i++)
                        {
                            // Here the areas are plain colliders indexed by position in the array.
                            Collider areaCol = mineRock.m_hitAreas[i];
                            if (areaCol == null) continue;

                            Vector3 chunkPoint = areaCol.bounds.center;
                            float dist = Vector3.Distance(center, chunkPoint);

                            // Radius entry OR direct hit target OR overlapping collider
                            if (dist <= radius + 0.8f || areaCol == directHitCol || hitCols.Contains(areaCol))
                            {
                                // Loop values are copied for the deferred closure, as in the
                                // modular branch.
                                int chunkIdx = i;
                                Vector3 hitPos = chunkPoint;
                                // Same XP rule as above, with a 50 health fallback.
                                float chunkHealth = mineRock.m_health > 0f ? mineRock.m_health : 50f;
                                float miningXpForChunk = Mathf.Max(1f, chunkHealth / SpellMechanics.GetMinPickaxeDamage(mineRock.m_minToolTier));

                                chosenChunks.Add(new BlastChunk
                                {
                                    Distance = dist,
                                    XpGain = miningXpForChunk,
                                    DestroyAction = delegate ()
                                    {
                                        // Only the rock's existence is re-checked before breaking
                                        // the area.
                                        if (mineRock == null) return;

                                        // Guaranteed floating number on break
                                        DamageText.instance?.ShowText(HitData.DamageModifier.Normal, hitPos, 9999f);

                                        if (mineRock.m_nview != null && mineRock.m_nview.IsValid())
                                        {
                                            mineRock.m_nview.ClaimOwnership();
                                            // The per-area ZDO key is "Health" followed by the
                                            // index, set to zero, and the hide RPC with that index
                                            // is sent to every peer.
                                            mineRock.m_nview.GetZDO()?.Set("Health" + chunkIdx.ToString(), 0f);
                                            mineRock.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_Hide", new object[] { chunkIdx });
                                        }

                                        // The collider is disabled so the broken area stops taking
                                        // hits.
                                        if (areaCol != null) areaCol.gameObject.SetActive(false);

                                        // The first broken area replaces the intact base model
                                        // with the per-area meshes, so the remaining areas show as
                                        // separate pieces.
                                        if (mineRock.m_baseModel != null && mineRock.m_baseModel.activeSelf)
                                        {
                                            mineRock.m_baseModel.SetActive(false);
                                            if (mineRock.m_areaMeshes != null)
                                            {
                                                foreach (MeshRenderer[] mrs in mineRock.m_areaMeshes)
                                                {
                                                    if (mrs != null)
                                                    {
                                                        foreach (MeshRenderer mr in mrs)
                                                            if (mr != null) mr.enabled = true;
                                                    }
                                                }
                                            }
                                        }

                                        // Break effect at the chunk centre.
                                        mineRock.m_destroyedEffect?.Create(hitPos, Quaternion.identity);

                                        // Drops are rolled and spawned per area with the same
                                        // offset and jitter as the modular branch.
                                        if (mineRock.m_dropItems != null)
                                        {
                                            foreach (var dropPrefab in mineRock.m_dropItems.GetDropList())
                                            {
                                                Vector3 pos = hitPos + Vector3.up * 0.2f + UnityEngine.Random.insideUnitSphere * 0.3f;
                                                var inst = UnityEngine.Object.Instantiate(dropPrefab, pos, Quaternion.identity);
                                                if (inst != null)
                                                {
                                                    ItemDrop drop = inst.GetComponent<ItemDrop>();
                                                    if (drop != null) ItemDrop.OnCreateNew(drop.gameObject);
                                                }
                                            }
                                        }

                                        // The rock is removed only when it is configured for
                                        // removal and every area is gone.
                                        if (mineRock.m_removeWhenDestroyed && mineRock.AllDestroyed())
                                        {
                                            if (mineRock.m_nview != null && mineRock.m_nview.IsValid()) mineRock.m_nview.Destroy();
                                            else UnityEngine.Object.Destroy(mineRock.gameObject);
                                        }
                                    }
                                });
                            }
                        }
                    }
                    // Done with this rock; skip the generic branch.
                    continue;
                }

                // Any other Destructible — safe damage
                if (dest is Destructible destructible && !processedDestructible.Contains(destructible))
                {
                    // Skip pickaxe-immune — damaging them is a no-op but would still count as a hit rock
                    if (destructible.m_damages.m_pickaxe == HitData.DamageModifier.Ignore ||
                        destructible.m_damages.m_pickaxe == HitData.DamageModifier.Immune) continue;

                    // Recorded only after the immunity check, so an immune destructible counts
                    // neither as processed nor as a rock.
                    processedDestructible.Add(destructible);
                    rocksCount++;

                    // Distance uses the collider through which the object was found and serves
                    // only as the sort key.
                    float dist = Vector3.Distance(center, col.bounds.center);
                    // 40 is the health fallback for XP. Example: 40 health on tier 0 gives 40 /
                    // 18, about 2.2 XP.
                    float targetHealth = destructible.m_health > 0f ? destructible.m_health : 40f;
                    float miningXpForChunk = Mathf.Max(1f, targetHealth / SpellMechanics.GetMinPickaxeDamage(destructible.m_minToolTier));

                    chosenChunks.Add(new BlastChunk
                    {
                        Distance = dist,
                        XpGain = miningXpForChunk,
                        DestroyAction = delegate ()
                        {
                            // Unlike the rock branches this applies a real Damage call, so the
                            // object handles its own health, drops and removal.
                            if (destructible == null) return;
                            // Ownership is claimed before damaging when a valid network view
                            // exists.
                            if (destructible.m_nview != null && destructible.m_nview.IsValid()) destructible.m_nview.ClaimOwnership();
                            HitData hit = new HitData();
                            hit.m_damage.m_pickaxe = 9999f;
                            hit.m_point = col.bounds.center;
                            hit.m_hitCollider = col;
                            hit.m_toolTier = 10;
                            hit.SetAttacker(player);
                            destructible.Damage(hit);
                        }
                    });
                }
            }

            // Nothing breakable means no charge and no effects, only the message.
            if (chosenChunks.Count == 0)
            {
                if (player != null)
                    player.Message(MessageHud.MessageType.Center, "В этой зоне нет доступной породы или руды!");
                yield break;
            }

            // Consume resources + spawn FX ONLY after at least one chunk is confirmed hittable.
            if (!RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, 0f))
                yield break;
            // Effects play only after the charge succeeded; a failed charge ends the routine
            // before this line.
            SpawnExplosionEffect(center, radius);

            // Sort by distance for center-out dissolve effect
            chosenChunks.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            // Actions ran sorted by distance. Example: 10 chunks run as 4, a 0.02 s pause, 4, a
            // pause, then 2. XP sums the XpGain of every chosen chunk.
            float totalMiningXp = 0f;
            int countInBatch = 0;
            foreach (var chunk in chosenChunks)
            {
                chunk.DestroyAction?.Invoke();
                totalMiningXp += chunk.XpGain;

                countInBatch++;
                if (countInBatch >= 4)
                {
                    countInBatch = 0;
                    yield return new WaitForSeconds(0.02f);
                }
            }

            // Refresh mesh + support recalc on every MineRock5 damaged by this blast
            foreach (var mr5 in processedMineRock5)
            {
                // A final mesh rebuild and support check for every modular rock that survived the
                // blast.
                if (mr5 != null && !mr5.m_allDestroyed)
                {
                    mr5.UpdateMesh();
                    if (mr5.m_supportCheck) mr5.CheckSupport();
                }
            }

            // XP is raised once with the total instead of per chunk.
            if (rocksCount > 0 && totalMiningXp > 0f)
            {
                player.RaiseSkill(Skills.SkillType.Pickaxes, totalMiningXp);
                player.Message(MessageHud.MessageType.Center, $"Разрушено залежей/камней: {rocksCount}");
            }
        }

        // Ore tool-tier + skill-level rules
        private static bool CanMineOre(string prefabName, float level, Player player, IDestructible destructible, out string reason)
        {
            // The required tier starts from the target's own minimum and can only be raised by the
            // keyword rules below.
            reason = null;
            int requiredToolTier = 0;

            // Native minToolTier of the target is the baseline
            if (destructible is MineRock5 mr5)
            {
                requiredToolTier = Mathf.Max(requiredToolTier, mr5.m_minToolTier);
            }
            else if (destructible is MineRock mineRock)
            {
                requiredToolTier = Mathf.Max(requiredToolTier, mineRock.m_minToolTier);
            }
            else if (destructible is Destructible d)
            {
                requiredToolTier = Mathf.Max(requiredToolTier, d.m_minToolTier);
            }

            // Only the first matching keyword branch applies: it checks the level, then raises the
            // tier to its floor. Example: "minerock_iron" at level 25 passes the 20 gate and needs
            // a tier 1 pickaxe; at level 15 it fails with the level message. Names matching no
            // keyword keep only the native tier.
            if (prefabName.Contains("tin") || prefabName.Contains("copper"))
            {
                if (level < 10f) { reason = "Требуется 10 ур. Шахтера для меди и олова"; return false; }
                requiredToolTier = Mathf.Max(requiredToolTier, 0);
            }
            else if (prefabName.Contains("mudpile") || prefabName.Contains("iron"))
            {
                if (level < 20f) { reason = "Требуется 20 ур. Шахтера для железа"; return false; }
                requiredToolTier = Mathf.Max(requiredToolTier, 1);
            }
            else if (prefabName.Contains("silver") || prefabName.Contains("obsidian"))
            {
                if (level < 30f) { reason = "Требуется 30 ур. Шахтера для серебра"; return false; }
                requiredToolTier = Mathf.Max(requiredToolTier, 2);
            }
            else if (prefabName.Contains("blackmarble") || prefabName.Contains("giant_") || prefabName.Contains("softtissue"))
            {
                if (level < 40f) { reason = "Требуется 40 ур. Шахтера для черного мрамора"; return false; }
                requiredToolTier = Mathf.Max(requiredToolTier, 3);
            }
            else if (prefabName.Contains("flametal") || prefabName.Contains("mine_flametal"))
            {
                if (level < 50f) { reason = "Требуется 50 ур. Шахтера для огнеметалла"; return false; }
                requiredToolTier = Mathf.Max(requiredToolTier, 4);
            }
            else if (prefabName.Contains("ice") || prefabName.Contains("bloodstone") || prefabName.Contains("bloodgold"))
            {
                if (level < 60f) { reason = "Требуется 60 ур. Шахтера для редких руд"; return false; }
                requiredToolTier = Mathf.Max(requiredToolTier, 4);
            }

            // The player must carry a pickaxe of the required tier
            if (!HasPickaxe(player, requiredToolTier, out string fail))
            {
                // The pickaxe failure text is passed through unchanged, so the HUD shows the
                // broken, missing or tier message.
                reason = fail;
                return false;
            }

            return true;
        }

        #endregion

        #region 4. Присоски-сборщики (Suction Harvest)

        /// <summary>
        /// Area harvest cast. A projectile flies up to 35m; on impact performs the Pickable.Interact loop and
        /// triggers the auto-pickup pass at Lv50+.
        /// </summary>
        public static void CastAreaHarvest(Player player)
        {
            // No minimum level; radius, cost and auto-pickup all scale with Farming. Example:
            // level 10 gives 5 m and 15 stamina, level 50 gives 10 m, 10 stamina and auto-pickup,
            // level 80 gives 15 m and 5 stamina.
            float skillLvl = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skills.SkillType.Farming);

            // Dynamic by level: below Lv 20 (5m), Lv 20 (10m), Lv 75 (15m)
            float collectRadius = skillLvl >= 75f ? 15f : (skillLvl >= 20f ? 10f : 5f);
            float simpleStaminaCost = skillLvl >= 75f ? 5f : (skillLvl >= 35f ? 10f : 15f);
            bool autoPickup = skillLvl >= 50f; // Lv 50 unlocks auto-pickup during the auto-harvest pass
            // The mode is captured now and used at impact.
            int mode = SpellModeManager.GetCurrentMode(SpellType.AreaHarvest);

            // Only a check; AreaHarvestAtPoint charges after something was harvested.
            if (!RunescapeMagicPlugin.HasResources(player, simpleStaminaCost, 0f)) return;

            LaunchMagicProjectile(player, MaxProjectileRange, delegate (Vector3 impactPoint, Collider hitCol)
            {
                AreaHarvestAtPoint(player, impactPoint, collectRadius, autoPickup, simpleStaminaCost, mode, hitCol);
            });
        }

        // Impact-point applier; resources consumed only on successful interactions.
        // Mode 1 picks nothing (only the drops on the ground); mode 2 takes only the kind under the hit
        // (a lying item under the hit: its stacks, as mode 1 does).
        private static void AreaHarvestAtPoint(Player player, Vector3 center, float radius, bool autoPickup, float staminaCost, int mode, Collider hitCol)
        {
            // Harvests or counts pickups inside the sphere around the impact, charges once if
            // anything counted, and may start the delayed pickup sweep.
            Collider[] hits = Physics.OverlapSphere(center, radius);
            HashSet<Pickable> processedPickables = new HashSet<Pickable>();
            HashSet<PickableItem> processedPickups = new HashSet<PickableItem>();
            HashSet<GameObject> processedPlants = new HashSet<GameObject>();
            int harvests = 0;
            // In mode 2 the kind is the prefab name of the struck object's root; with no struck
            // collider the kind is null and the filter below skips every collider, so nothing is
            // harvested.
            string kind = mode == 2 && hitCol != null ? Utils.GetPrefabName(hitCol.transform.root.gameObject) : null;
            // Pickup-only applies in mode 1, or in mode 2 when the struck object is an item lying
            // on the ground.
            bool pickupOnly = mode == 1 || (kind != null && hitCol.GetComponentInParent<ItemDrop>() != null);
            // Mode 2: drops of other kinds, already lying, are not swept up.
            HashSet<ItemDrop> otherDrops = kind == null ? new HashSet<ItemDrop>()
                : new HashSet<ItemDrop>(ItemDrop.s_instances.Where(d => d != null && Utils.GetPrefabName(d.gameObject) != kind));
            // In pickup-only mode no plant is touched: harvests counts the valid drops within the
            // radius that are not excluded and would fit the inventory. Example: 5 nearby drops, 2
            // of another kind in mode 2, give a count of 3.
            if (pickupOnly)
                harvests = ItemDrop.s_instances.Count(d => d != null && !otherDrops.Contains(d) && d.m_itemData != null && d.m_nview != null && d.m_nview.IsValid()
                    && Vector3.Distance(center, d.transform.position) <= radius && player.GetInventory().CanAddItem(d.m_itemData));

            foreach (Collider col in hits)
            {
                // Pickup-only mode makes every iteration skip, so the plant loop does nothing.
                if (col == null || pickupOnly) continue;
                // Mode 2 compares root prefab names, so only objects of the struck kind are
                // harvested.
                if (mode == 2 && Utils.GetPrefabName(col.transform.root.gameObject) != kind) continue;

                // 1. Standard Valheim Pickables (berries, mushrooms, flax, barley, carrots, turnips, onions, dandelion)
                Pickable pickable = col.GetComponentInParent<Pickable>();
                // CanBePicked excludes already-picked plants; the set prevents a second Interact
                // through another collider of the same plant.
                if (pickable != null && !processedPickables.Contains(pickable) && pickable.CanBePicked())
                {
                    processedPickables.Add(pickable);
                    pickable.Interact(player, repeat: false, alt: false);
                    harvests++;
                }

                // 2. Pickable world items
                PickableItem pickupItem = col.GetComponentInParent<PickableItem>();
                // Pickable items count only when Interact reports success.
                if (pickupItem != null && !processedPickups.Contains(pickupItem))
                {
                    processedPickups.Add(pickupItem);
                    if (pickupItem.Interact(player, repeat: false, alt: false)) harvests++;
                }

                // 3. Modded growth components, looked up by type name (Germination)
                GameObject rootObj = col.transform.root.gameObject;
                // Growth components are found by type name through reflection, so no compile-time
                // reference is needed; the root is recorded once a Germination component is seen.
                if (!processedPlants.Contains(rootObj))
                {
                    MonoBehaviour[] mbs = rootObj.GetComponentsInChildren<MonoBehaviour>();
                    foreach (MonoBehaviour mb in mbs)
                    {
                        if (mb == null) continue;
                        string typeName = mb.GetType().Name;

                        if (typeName == "Germination")
                        {
                            processedPlants.Add(rootObj);
                            var mGetStatus = mb.GetType().GetMethod("GetStatus", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            if (mGetStatus != null)
                            {
                                object statusObj = mGetStatus.Invoke(mb, null);
                                // Status is compared by its text, which matches either an enum
                                // named Ready or a string; one harvest is counted and the
                                // component scan stops.
                                if (statusObj != null && statusObj.ToString() == "Ready")
                                {
                                    var mInteract = mb.GetType().GetMethod("Interact", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                    if (mInteract != null)
                                        mInteract.Invoke(mb, new object[] { player, false, false });
                                    harvests++;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // One charge covers all harvests. XP is 0.5 per harvest, so 6 harvests give 3 Farming
            // XP.
            if (harvests > 0)
            {
                // Resources consumed only on successful harvest — no charge on empty-area impact.
                RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, 0f);
                player.RaiseSkill(Skills.SkillType.Farming, harvests * 0.5f);
                player.Message(MessageHud.MessageType.Center, $"Собрано растений/ресурсов: {harvests}");

                // Lv 50+: sweep up the dropped items (pickup only: the ones counted above, within the radius)
                if (autoPickup || pickupOnly)
                {
                    // The sweep uses the exact radius in pickup-only mode and 3 m more otherwise
                    // to catch drops that scatter outward. otherDrops is passed as the collected
                    // set, so excluded kinds are treated as already taken.
                    RunescapeMagicPlugin.Instance.StartCoroutine(
                        AutoPickupRoutine(player, center, pickupOnly ? radius : radius + 3f, otherDrops)
                    );
                }
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, pickupOnly ? "В радиусе нет лежащих предметов для подбора!" : "В радиусе нет спелых растений для сбора!");
            }
        }

        /// <summary>
        /// Collects item drops near the centre over 8 passes 0.35 s apart (about 2.8 s), so items
        /// spawned by harvesting after a delay are still caught. The passed set marks drops to skip
        /// and grows as items are taken.
        /// </summary>
        private static IEnumerator AutoPickupRoutine(Player player, Vector3 center, float radius, HashSet<ItemDrop> collectedDrops)
        {
            int sweepPasses = 0;
            while (sweepPasses < 8)
            {
                yield return new WaitForSeconds(0.35f);

                // Stops when the player or the inventory is gone between passes.
                if (player == null || player.GetInventory() == null) yield break;

                // 1) ItemDrop instance list
                if (ItemDrop.s_instances != null)
                {
                    // Iterates backwards and re-checks the bound each step because destroying
                    // drops can shrink the list during the loop.
                    for (int i = ItemDrop.s_instances.Count - 1; i >= 0; i--)
                    {
                        if (i >= ItemDrop.s_instances.Count) continue;
                        ItemDrop drop = ItemDrop.s_instances[i];
                        if (drop == null || collectedDrops.Contains(drop)) continue;
                        // Only drops within the radius with valid item data and a valid network
                        // view are taken.
                        if (Vector3.Distance(center, drop.transform.position) > radius) continue;
                        if (drop.m_itemData == null || drop.m_nview == null || !drop.m_nview.IsValid()) continue;

                        ItemDrop.ItemData itemData = drop.m_itemData;
                        // Drops that would not fit are left on the ground and retried on later
                        // passes.
                        if (!player.GetInventory().CanAddItem(itemData)) continue;

                        // Marked before AddItem, so a drop whose add fails is not retried on later
                        // passes.
                        collectedDrops.Add(drop);
                        // The stack size is read before AddItem so the pickup message shows the
                        // count that lay on the ground.
                        int stack = itemData.m_stack;
                        if (player.GetInventory().AddItem(itemData))
                        {
                            drop.m_nview.ClaimOwnership();
                            // Ownership is claimed so the network destroy removes the drop for
                            // every peer.
                            ZNetScene.instance.Destroy(drop.gameObject);
                            player.ShowPickupMessage(itemData, stack);
                        }
                    }
                }

                // 2) Fallback scan — OverlapSphere catches items the instances list may miss
                Collider[] hits = Physics.OverlapSphere(center, radius);
                // A physics pass finds drops by collider, with the same checks and the shared set
                // preventing double pickup.
                foreach (Collider col in hits)
                {
                    if (col == null) continue;
                    ItemDrop drop = col.GetComponentInParent<ItemDrop>();
                    if (drop == null || collectedDrops.Contains(drop)) continue;
                    if (drop.m_itemData == null || drop.m_nview == null || !drop.m_nview.IsValid()) continue;

                    ItemDrop.ItemData itemData = drop.m_itemData;
                    if (!player.GetInventory().CanAddItem(itemData)) continue;

                    collectedDrops.Add(drop);
                    int stack = itemData.m_stack;
                    if (player.GetInventory().AddItem(itemData))
                    {
                        drop.m_nview.ClaimOwnership();
                        ZNetScene.instance.Destroy(drop.gameObject);
                        player.ShowPickupMessage(itemData, stack);
                    }
                }

                // Both scans repeat on each of the 8 passes.
                sweepPasses++;
            }
        }

        #endregion

        #region 5. Принудительный рост (Instant Grow)

        /// <summary>
        /// Запускает снаряд к точке приземления и мгновенно выращивает в радиусе посевы, ягодники, пни и рассаду,
        /// переводя их ZDO в зрелое состояние.
        /// </summary>
        public static void CastInstantGrow(Player player)
        {
            // Below level 25 the cast stops with a message and costs nothing.
            float skillLvl = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skills.SkillType.Farming);
            if (skillLvl < 25f)
            {
                player.Message(MessageHud.MessageType.Center, $"Требуется 25 ур. Земледелия (текущий: {skillLvl})");
                return;
            }

            // Example: level 30 gives 6 m, 30 stamina and 15 health, and mode 1 makes that 3 m, 15
            // and ceil(7.5) = 8. Level 80 gives 10 m, 15 and 5, and mode 2 keeps 10 m with 8 and
            // 3. Level 95 gives 15 m, 15 stamina and no health.
            float growRadius = skillLvl >= 90f ? 15f : (skillLvl >= 50f ? 10f : 6f);
            float staminaCost = skillLvl >= 75f ? 15f : 30f;
            float healthCost = skillLvl >= 90f ? 0f : (skillLvl >= 75f ? 5f : 15f);
            // Modes 1 (half radius) and 2 (one kind) halve both costs, rounded up.
            int mode = SpellModeManager.GetCurrentMode(SpellType.InstantGrow);
            if (mode == 1) growRadius *= 0.5f;
            if (mode != 0) { staminaCost = Mathf.Ceil(staminaCost * 0.5f); healthCost = Mathf.Ceil(healthCost * 0.5f); }

            // Only a check; InstantGrowAtPoint charges after something grew.
            if (!RunescapeMagicPlugin.HasResources(player, staminaCost, healthCost))
                return;

            LaunchMagicProjectile(player, MaxProjectileRange, delegate (Vector3 impactPoint, Collider hitCol)
            {
                // Level, mode and costs captured at cast time are used at impact.
                InstantGrowAtPoint(player, impactPoint, growRadius, skillLvl, staminaCost, healthCost, mode, hitCol);
            });
        }

        // Mode 2 grows only the plants of the kind under the hit.
        private static void InstantGrowAtPoint(Player player, Vector3 center, float radius, float skillLvl, float staminaCost, float healthCost, int mode, Collider hitCol)
        {
            // Grows crops, refills picked pickables, replaces stumps with trees and triggers
            // modded growth components in the sphere, each root once, then charges once if
            // anything grew.
            Collider[] hits = Physics.OverlapSphere(center, radius);
            // In mode 2 the kind is the struck object's root prefab name; with no struck collider
            // it is null.
            string kind = mode == 2 && hitCol != null ? Utils.GetPrefabName(hitCol.transform.root.gameObject) : null;
            HashSet<GameObject> processedGrowth = new HashSet<GameObject>();
            int instantGrows = 0;

            foreach (Collider col in hits)
            {
                if (col == null) continue;

                GameObject rootObj = col.transform.root.gameObject;
                // Roots are recorded only when handled, so a skipped root can still be tried
                // through another collider.
                if (processedGrowth.Contains(rootObj)) continue;

                // 1. Native Plant (crops: carrots, turnips, onions, barley, flax, magecaps)
                Plant plant = col.GetComponentInParent<Plant>();
                // In mode 2 everything that is not a crop of the struck kind is skipped, so
                // pickables, stumps and modded growth are never touched in that mode.
                if (mode == 2 && (plant == null || Utils.GetPrefabName(plant.gameObject) != kind)) continue;
                if (plant != null && plant.m_nview != null && plant.m_nview.IsValid())
                {
                    // The lowercased name feeds the level rules in CanGrowPlant.
                    string plantName = Utils.GetPrefabName(plant.gameObject).ToLowerInvariant();
                    
                    if (CanGrowPlant(plantName, skillLvl))
                    {
                        processedGrowth.Add(rootObj);
                        // Ownership is claimed, the status is reset to Healthy and the plant time
                        // is zeroed in the ZDO before Grow runs.
                        plant.m_nview.ClaimOwnership();

                        // Reset status and plant time in ZDO
                        plant.m_status = Plant.Status.Healthy;
                        plant.m_nview.GetZDO().Set(ZDOVars.s_plantTime, 0L);

                        // Invoke vanilla Plant.Grow()
                        if (plant.Grow() != null || plant.m_status == Plant.Status.Healthy)
                        {
                            // A grow counts when Grow returned an object or the plant is still
                            // marked Healthy.
                            instantGrows++;
                        }
                        // A grown crop skips the later branches.
                        continue;
                    }
                    // Below its level the plant stays; the stump branch must not regrow it as a tree.
                    continue;
                }


                // 2. Native Pickable (berries, cloudberries, mushrooms).
                Pickable pickable = col.GetComponentInParent<Pickable>();
                // Only already-picked pickables are refilled; unpicked ones fall through to the
                // later branches.
                if (pickable != null && pickable.m_nview != null && pickable.m_nview.IsValid() && pickable.m_picked)
                {
                    processedGrowth.Add(rootObj);
                    // Ownership is claimed, the picked time is zeroed and the pickable is shown
                    // unpicked at once.
                    pickable.m_nview.ClaimOwnership();

                    // Reset harvest / respawn clock (bypass respawn timer)
                    pickable.m_nview.GetZDO().Set(ZDOVars.s_pickedTime, 0L);
                    
                    // Force visual state to unpicked instantly
                    pickable.SetPicked(false);
                    instantGrows++;
                    continue;
                }

                // 3. Stumps / tree destructibles: replace with a freshly grown tree
                Destructible destructible = col.GetComponentInParent<Destructible>();
                // Names of both the root and the destructible are checked for "stub"; an empty
                // name stands in when no destructible exists.
                string dName = Utils.GetPrefabName(rootObj).ToLowerInvariant();
                string dParentName = destructible != null ? Utils.GetPrefabName(destructible.gameObject).ToLowerInvariant() : "";

                // A Tree-type destructible also qualifies; the tree prefab is resolved from the
                // destructible's name when one exists, otherwise from the root's.
                if (dName.Contains("stub") || dParentName.Contains("stub") || (destructible != null && destructible.GetDestructibleType() == DestructibleType.Tree))
                {
                    GameObject resolvedParent = SpellMechanics.ResolveTreePrefabForStub(Utils.GetPrefabName(destructible != null ? destructible.gameObject : rootObj), ZNetScene.instance);
                    
                    // When no tree prefab resolves, the object falls through to the
                    // modded-component check.
                    if (resolvedParent != null)
                    {
                        processedGrowth.Add(rootObj);

                        // Position, rotation and scale are captured before the stump is destroyed.
                        Transform targetTr = destructible != null ? destructible.transform : rootObj.transform;
                        Vector3 pos = targetTr.position;
                        Quaternion rot = targetTr.rotation;
                        Vector3 scl = targetTr.localScale;

                        ZNetView stubNv = destructible != null ? destructible.m_nview : rootObj.GetComponent<ZNetView>();
                        // A valid network view removes the stump for all peers; otherwise only the
                        // local root is destroyed.
                        if (stubNv != null && stubNv.IsValid())
                        {
                            stubNv.ClaimOwnership();
                            stubNv.Destroy(); // Destroys stub cleanly over network
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(rootObj);
                        }

                        // The new tree takes the stump's pose; its scale goes through the network
                        // view so peers see it too, and TreeBase.Grow runs when present.
                        GameObject newTreeObj = UnityEngine.Object.Instantiate(resolvedParent, pos, rot);
                        if (newTreeObj != null)
                        {
                            ZNetView newNv = newTreeObj.GetComponent<ZNetView>();
                            if (newNv != null && newNv.IsValid()) newNv.SetLocalScale(scl);
                            
                            TreeBase newTreeBase = newTreeObj.GetComponent<TreeBase>();
                            if (newTreeBase != null)
                            {
                                newTreeBase.Grow();
                            }
                        }

                        // One count per replaced stump.
                        instantGrows++;
                        continue;
                    }
                }

                // 4. Modded growth components, looked up by type name: Germination / StumpGrower
                MonoBehaviour[] foundMbs = rootObj.GetComponentsInChildren<MonoBehaviour>();
                // Scans the root's MonoBehaviours by type name and acts on the first Germination
                // in the right state or the first StumpGrower.
                bool dispatched = false;
                foreach (MonoBehaviour mb in foundMbs)
                {
                    if (mb == null) continue;
                    string typeName = mb.GetType().Name;

                    if (typeName == "Germination")
                    {
                        processedGrowth.Add(rootObj);
                        var mGetStatus = mb.GetType().GetMethod("GetStatus", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                        if (mGetStatus != null)
                        {
                            object statusObj = mGetStatus.Invoke(mb, null);
                            // Convert.ToInt32 reads an enum or number; a string status is left for
                            // the text comparison below.
                            int statusInt = statusObj != null && !(statusObj is string) ? System.Convert.ToInt32(statusObj) : -1;
                            // The status is accepted either as the integer 1 or as the name
                            // "Germinating". This covers an enum read through Convert.ToInt32 as
                            // well as a plain string. Convert.ToInt32 is only reached when
                            // GetStatus returned a value that is not a string.
                            if (statusInt == 1 || (statusObj != null && statusObj.ToString() == "Germinating"))
                            {
                                // The network view is taken from the component or, failing that,
                                // the root.
                                ZNetView germinationNv = mb.GetComponent<ZNetView>() ?? rootObj.GetComponent<ZNetView>();
                                if (germinationNv != null && germinationNv.IsValid())
                                {
                                    germinationNv.ClaimOwnership();
                                    // The ZDO gets a flag key, then the start time is set back one
                                    // hour. Example: the current time in ticks minus
                                    // 36,000,000,000 (one hour), held at 1 or more.
                                    germinationNv.GetZDO().Set("RSM_InstantGrown", true);
                                    // Back-date the "StartTime" key so the germination counts as finished.
                                    long nowTicks = ZNet.instance.GetTime().Ticks;
                                    long backdated = Math.Max(1L, nowTicks - GerminationInstantGrowOffsetTicks);
                                    germinationNv.GetZDO().Set(ZDOVars.s_startTime, backdated);
                                }

                                // Shorten in-memory duration so the remaining-seconds HUD also reflects the growth
                                var durField = mb.GetType().GetField("m_germinationDuration", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                // The in-memory duration, if the field exists, is set to zero so
                                // remaining-time displays read as finished.
                                if (durField != null) durField.SetValue(mb, 0f);

                                var mSlowUpdate = mb.GetType().GetMethod("SlowUpdate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                // SlowUpdate and ReapplyVisuals run only if present, so the change
                                // is picked up immediately.
                                if (mSlowUpdate != null) mSlowUpdate.Invoke(mb, null);

                                var mReapply = mb.GetType().GetMethod("ReapplyVisuals", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                if (mReapply != null) mReapply.Invoke(mb, null);

                                instantGrows++;
                                dispatched = true;
                                break;
                            }
                        }
                    }
                    else if (typeName == "StumpGrower")
                    {
                        // The stump grower's regrow method runs when found, then its RemoveStump
                        // coroutine is started by name on that component.
                        processedGrowth.Add(rootObj);
                        var mRegrow = mb.GetType().GetMethod("RegrowStump", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (mRegrow != null) mRegrow.Invoke(mb, null);
                        mb.StartCoroutine("RemoveStump");
                        instantGrows++;
                        dispatched = true;
                        break;
                    }
                }
            }

            // One charge for everything grown; Farming XP is 1 per grow.
            if (instantGrows > 0)
            {
                RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, healthCost);
                player.RaiseSkill(Skills.SkillType.Farming, instantGrows);
                player.Message(MessageHud.MessageType.Center, $"Выращено культур/растений: {instantGrows}");
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "В радиусе действия нет растущих культур, пней или рассадниц!");
            }
        }

        /// <summary>
        /// Level required to grow a crop, chosen by substrings of its lowercased prefab name.
        /// </summary>
        private static bool CanGrowPlant(string name, float level)
        {
            // Example: "sapling_oak" needs 40, a magecap needs 60. The default of 25 equals the
            // cast's own gate, so unmatched crops always pass.
            if (name.Contains("barley") || name.Contains("flax") || name.Contains("birch") || name.Contains("oak"))
                return level >= 40f;
            if (name.Contains("magecap") || name.Contains("jotunpuffs") || name.Contains("vine") || name.Contains("ashvine"))
                return level >= 60f;
            return level >= 25f;
        }

        #endregion

        #region 6. Чары молота реставрации (Repair Charms)

        /// <summary>
        /// Чинит предметы в инвентаре, у которых используется прочность (m_useDurability).
        /// </summary>
        public static void CastInventoryRepair(Player player)
        {
            // Below level 10 the cast stops with a message and costs nothing.
            float skillLvl = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skills.SkillType.Crafting);
            if (skillLvl < 10f)
            {
                player.Message(MessageHud.MessageType.Center, $"Требуется 10 ур. Ремесла (текущий: {skillLvl})");
                return;
            }

            // Stamina cost: Lv 65 (15) / below (30)
            float staminaCost = skillLvl >= 65f ? 15f : 30f;

            // HP cost: Lv 85 (0) / Lv 65 (10) / below (20)
            float healthCost = skillLvl >= 85f ? 0f : (skillLvl >= 65f ? 10f : 20f);

            // Effect: Lv 50 (100%) / Lv 40 (80%) / Lv 30 (60%) / Lv 20 (40%) / below (20%)
            float repairPercent;
            // Example: level 35 repairs 60 % of maximum durability for 30 stamina and 20 health;
            // level 70 repairs fully for 15 and 10.
            if (skillLvl >= 50f) repairPercent = 1.0f;
            else if (skillLvl >= 40f) repairPercent = 0.8f;
            else if (skillLvl >= 30f) repairPercent = 0.6f;
            else if (skillLvl >= 20f) repairPercent = 0.4f;
            else repairPercent = 0.2f;

            // Only a check; the charge follows once the targets are known.
            if (!RunescapeMagicPlugin.HasResources(player, staminaCost, healthCost))
                return;

            // Mode 1: the chest / stand under the aim, or the ally under the aim (repaired on his client).
            bool aimed = SpellModeManager.GetCurrentMode(SpellType.InventoryRepair) == 1;
            Player ally = null;
            // Aimed mode reads items from the chest, stand or ally under the aim; otherwise the
            // caster's own inventory.
            List<ItemDrop.ItemData> items = aimed ? GetAimedRepairItems(player, out ally) : player.GetInventory().GetAllItems();
            // For an ally the charge is taken first, then a routed RPC sends the caster name and
            // percentage to the client that owns the ally's ZDO. Neither the ally's item state nor
            // Crafting XP is involved here.
            if (ally != null)
            {
                if (!RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, healthCost)) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(ally.m_nview.GetZDO().GetOwner(), "RPC_RunescapeRepairInventory", player.GetPlayerName(), repairPercent);
                PlayRepairSound(ally.transform.position);
                player.Message(MessageHud.MessageType.Center, $"Снаряжение союзника {ally.GetPlayerName()} починено (+{(int)(repairPercent * 100)}% прочности)");
                return;
            }
            // Null items occur only in aimed mode when nothing valid was under the aim.
            if (items == null)
            {
                player.Message(MessageHud.MessageType.Center, "Под прицелом нет сундука, стойки или союзника!");
                return;
            }

            List<ItemDrop.ItemData> toRepair = new List<ItemDrop.ItemData>();
            foreach (var item in items)
            {
                // Only items that use durability and are below their maximum are repaired.
                if (CanRepairItem(item, skillLvl) && item.m_durability < item.GetMaxDurability())
                    toRepair.Add(item);
            }

            // Nothing damaged means no charge.
            if (toRepair.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, aimed ? "Все предметы в цели целы!" : "Все предметы в инвентаре целы!");
                return;
            }

            // Consume once immediately before batching repairs
            if (!RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, healthCost))
                return;

            // Example: maximum 200, current 50, 60 % adds 120 for 170; at 100 % the result is
            // capped at 200.
            foreach (var item in toRepair)
            {
                float repairAmount = item.GetMaxDurability() * repairPercent;
                item.m_durability = Mathf.Min(item.GetMaxDurability(), item.m_durability + repairAmount);
            }

            PlayRepairSound(player.transform.position);
            // Crafting XP is 0.75 per repaired item, so 4 items give 3.
            player.RaiseSkill(Skills.SkillType.Crafting, toRepair.Count * 0.75f);
            player.Message(MessageHud.MessageType.Center, $"Починено предметов: {toRepair.Count} (+{(int)(repairPercent * 100)}% прочности)");
        }

        // Items of the chest, armor stand or item stand under the aim; an ally under the aim goes to
        // `ally` instead. Null when nothing of these is there.
        private static List<ItemDrop.ItemData> GetAimedRepairItems(Player player, out Player ally)
        {
            // Uses the same aim math as the projectile without launching one.
            Vector3 eye = player.GetEyePoint();
            Vector3 aim = GetAimPoint(player, MaxProjectileRange);
            Vector3 ray = aim - eye;
            // Players have no collider for the aim ray: an ally counts when his body is within 1 m of
            // the aim line before the point it hit; the nearest such ally is taken.
            ally = Player.s_players.Where(delegate (Player p)
            {
                if (p == null || p == player || p.m_nview == null || !p.m_nview.IsValid()) return false;
                // The body point is midway between feet and eyes. t is its projection along the
                // ray: 0 to 1 means between the eye and the aim point. Example: a 20 m ray and an
                // ally 10 m out and 0.5 m off the line give t about 0.5 and count.
                Vector3 body = (p.transform.position + p.GetEyePoint()) * 0.5f;
                float t = Vector3.Dot(body - eye, ray) / Mathf.Max(ray.sqrMagnitude, 0.0001f);
                return t > 0f && t < 1f && Vector3.Distance(eye + ray * t, body) <= 1f;
            }).OrderBy(p => Vector3.Distance(eye, p.transform.position)).FirstOrDefault();
            // An ally takes priority; the null list tells the caller to use the ally path.
            if (ally != null) return null;

            // A 0.3 m sphere at the aim point; colliders are tried in returned order, and each
            // checks chest, armor stand, then item stand.
            foreach (Collider col in Physics.OverlapSphere(aim, 0.3f))
            {
                if (col == null) continue;
                Container chest = col.GetComponentInParent<Container>();
                if (chest != null) return chest.GetInventory().GetAllItems();
                ArmorStand armorStand = col.GetComponentInParent<ArmorStand>();
                if (armorStand != null) return armorStand.GetItems();
                ItemStand itemStand = col.GetComponentInParent<ItemStand>();
                if (itemStand != null) return itemStand.GetItems();
            }
            return null;
        }

        /// <summary>
        /// An item qualifies when it has shared data and uses durability; the damage check is left
        /// to the caller.
        /// </summary>
        private static bool CanRepairItem(ItemDrop.ItemData item, float level)
        {
            if (item?.m_shared == null) return false;
            return item.m_shared.m_useDurability;
        }

        /// <summary>
        /// Чинит все поврежденные постройки вокруг точки попадания снаряда.
        /// </summary>
        public static void CastPieceRepair(Player player)
        {
            // No minimum level. Example: level 20 gives 10 m and 25 stamina, level 50 gives 15 m
            // and 25 stamina without the station check, level 85 gives 25 m and 10 stamina.
            float skillLvl = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skills.SkillType.Crafting);
            float pieceRepairRadius = skillLvl >= 80f ? 25f : (skillLvl >= 25f ? 15f : 10f);
            float simpleStaminaCost = skillLvl >= 60f ? 10f : 25f;
            // From level 40 pieces are repaired without a crafting station in range.
            bool ignoreStation = skillLvl >= 40f;
            // Mode 1 (fortify): pieces up to 150 % of their health, 10 health on top of the stamina.
            bool fortify = SpellModeManager.GetCurrentMode(SpellType.PieceRepair) == 1;
            // Fortify adds 10 health to the cost.
            float healthCost = fortify ? 10f : 0f;

            // Only a check; RepairPiecesAtPoint charges after finding work.
            if (!RunescapeMagicPlugin.HasResources(player, simpleStaminaCost, healthCost)) return;

            LaunchMagicProjectile(player, MaxProjectileRange, delegate (Vector3 impactPoint, Collider hitCol)
            {
                RepairPiecesAtPoint(player, impactPoint, pieceRepairRadius, ignoreStation, simpleStaminaCost, healthCost, fortify);
            });
        }

        // Impact-point applier. Resources consumed only when at least one piece can actually be repaired.
        private static void RepairPiecesAtPoint(Player player, Vector3 center, float radius, bool ignoreStation, float staminaCost, float healthCost, bool fortify)
        {
            // Collects pieces in the sphere that need work, charges once, then hands them to a
            // batched coroutine.
            Collider[] hits = Physics.OverlapSphere(center, radius);
            HashSet<WearNTear> processedPieces = new HashSet<WearNTear>();
            List<WearNTear> piecesToRepair = new List<WearNTear>();

            foreach (Collider col in hits)
            {
                if (col == null) continue;
                WearNTear piece = col.GetComponentInParent<WearNTear>();
                if (piece != null && !processedPieces.Contains(piece))
                {
                    processedPieces.Add(piece);
                    // The normal mode wants pieces below full health; fortify accepts anything
                    // below 150 %.
                    if (piece.GetHealthPercentage() < (fortify ? 1.5f : 1f))
                    {
                        // Below level 40 a piece whose recipe names a crafting station is skipped
                        // unless that station is in build range of the piece.
                        if (!ignoreStation && piece.m_piece != null && piece.m_piece.m_craftingStation != null)
                        {
                            if (!CraftingStation.HaveBuildStationInRange(piece.m_piece.m_craftingStation.m_name, piece.transform.position))
                                continue;
                        }
                        piecesToRepair.Add(piece);
                    }
                }
            }

            if (piecesToRepair.Count > 0)
            {
                // Only charge the resource pool when at least one piece is actually damaged.
                if (!RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, healthCost)) return;

                // The sound plays at the impact point when the charge succeeds; the completion
                // sound plays at the player.
                PlayRepairSound(center);

                // Batched processing to prevent frame spikes on large bases
                RunescapeMagicPlugin.Instance.StartCoroutine(BatchedPieceRepairRoutine(player, piecesToRepair, fortify));
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, fortify ? "В месте попадания нет построек для укрепления!" : "В месте попадания нет поврежденных построек!");
            }
        }

        /// <summary>
        /// Applies repairs or fortification to the listed pieces, pausing 0.05 s after every 5
        /// successes to spread work over frames.
        /// </summary>
        private static IEnumerator BatchedPieceRepairRoutine(Player player, List<WearNTear> pieces, bool fortify)
        {
            int repaired = 0;
            int countInBatch = 0;
            foreach (var p in pieces)
            {
                if (p != null)
                {
                    // Fortify writes 150 % of the piece's own maximum health straight into the ZDO
                    // after claiming ownership; the health is re-checked since it may have changed
                    // since collection.
                    if (fortify && p.m_nview != null && p.m_nview.IsValid() && p.GetHealthPercentage() < 1.5f)
                    {
                        // Fortify: health straight to 150 % of the piece's own.
                        p.m_nview.ClaimOwnership();
                        p.m_nview.GetZDO().Set(ZDOVars.s_health, p.m_health * 1.5f);
                        repaired++;
                        countInBatch++;
                    }
                    else if (!fortify && p.Repair())
                    {
                        repaired++;
                        countInBatch++;
                    }
                }

                // Only successful pieces advance the batch. Example: 12 successes pause after the
                // 5th and 10th.
                if (countInBatch >= 5)
                {
                    countInBatch = 0;
                    yield return new WaitForSeconds(0.05f);
                }
            }

            if (repaired > 0 && player != null)
            {
                PlayRepairSound(player.transform.position);
                // Crafting XP is 0.2 per piece, so 10 pieces give 2.
                player.RaiseSkill(Skills.SkillType.Crafting, repaired * 0.2f);
                player.Message(MessageHud.MessageType.Center, fortify ? $"Укреплено построек: {repaired}" : $"Отремонтировано построек: {repaired}");
            }
        }

        /// <summary>
        /// Овердрайв: мгновенно переплавляет очередь печей и завершает брожение в бочках вокруг точки попадания.
        /// </summary>
        public static void CastOverdrive(Player player)
        {
            float skillLvl = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skills.SkillType.Crafting);
            // Below level 30 the cast stops with a message and costs nothing.
            if (skillLvl < 30f)
            {
                player.Message(MessageHud.MessageType.Center, $"Требуется 30 ур. Ремесла (текущий: {skillLvl})");
                return;
            }

            // Stamina: Lv 75 (20), below (40). HP: Lv 90 (0), Lv 75 (10), below (25)
            float staminaCost = skillLvl >= 75f ? 20f : 40f;
            // Example: level 50 costs 40 stamina and 25 health; level 80 costs 20 and 10; level 95
            // costs 20 and none.
            float healthCost = skillLvl >= 90f ? 0f : (skillLvl >= 75f ? 10f : 25f);

            // Radius: Lv 60 (15m), below (10m). Limit: 3/5/10/9999 items per station.
            float overdriveRadius = skillLvl >= 60f ? 15f : 10f;
            // Example: level 50 allows 5 items per station, level 70 allows 10, level 90 and above
            // effectively has no limit.
            int maxItemsPerStation;
            if (skillLvl >= 90f) maxItemsPerStation = 9999;
            else if (skillLvl >= 60f) maxItemsPerStation = 10;
            else if (skillLvl >= 45f) maxItemsPerStation = 5;
            else maxItemsPerStation = 3;

            // Mode 1 (aimed): only the station the projectile hit, both costs halved and rounded up.
            bool aimed = SpellModeManager.GetCurrentMode(SpellType.Overdrive) == 1;
            // Example: level 50 aimed costs 20 stamina and ceil(12.5) = 13 health.
            if (aimed)
            {
                staminaCost = Mathf.Ceil(staminaCost * 0.5f);
                healthCost = Mathf.Ceil(healthCost * 0.5f);
            }

            // Only a check; OverdriveAtPoint charges after a machine worked.
            if (!RunescapeMagicPlugin.HasResources(player, staminaCost, healthCost))
                return;

            LaunchMagicProjectile(player, MaxProjectileRange, delegate (Vector3 impactPoint, Collider hitCol)
            {
                OverdriveAtPoint(player, impactPoint, overdriveRadius, maxItemsPerStation, staminaCost, healthCost, aimed, hitCol);
            });
        }

        // Impact-point applier. Resources consumed only when at least one machine actually works.
        private static void OverdriveAtPoint(Player player, Vector3 center, float radius, int maxItemsPerStation, float staminaCost, float healthCost, bool aimed, Collider hitCol)
        {
            // Aimed mode uses only the struck collider, and a null one is skipped by the loop, so
            // an aimed miss does nothing.
            Collider[] hits = aimed ? new[] { hitCol } : Physics.OverlapSphere(center, radius);
            HashSet<Smelter> processedSmelters = new HashSet<Smelter>();
            HashSet<Fermenter> processedFermenters = new HashSet<Fermenter>();
            int machinesRun = 0;
            bool noFuel = false;

            foreach (Collider col in hits)
            {
                if (col == null) continue;

                // 1. Печи / плавильни (Smelter queue)
                Smelter smelter = col.GetComponentInParent<Smelter>();
                if (smelter != null && !processedSmelters.Contains(smelter) && smelter.m_nview != null && smelter.m_nview.IsValid())
                {
                    processedSmelters.Add(smelter);
                    // Ownership is claimed before the queue is read and changed.
                    smelter.m_nview.ClaimOwnership();

                    int queueBefore = smelter.GetQueueSize();
                    // An empty queue is skipped without touching fuel.
                    if (queueBefore <= 0) continue;

                    // A zero maximum fuel marks a station that runs without fuel and gets no fuel
                    // limit; fuel per item defaults to 1 when unset.
                    bool hasFuel = smelter.m_maxFuel > 0;
                    int fuelPer = smelter.m_fuelPerProduct > 0 ? smelter.m_fuelPerProduct : 1;
                    float fuel = smelter.GetFuel();

                    // How many items the remaining fuel covers.
                    int maxByFuel = hasFuel ? (int)(fuel / fuelPer) : int.MaxValue;
                    if (hasFuel && maxByFuel <= 0)
                    {
                        // The flag picks the no-fuel message when nothing else ran.
                        noFuel = true;
                        continue;
                    }

                    int batch = Mathf.Min(queueBefore, Mathf.Min(maxItemsPerStation, maxByFuel));

                    int produced = 0;
                    // Each step pulls one queued ore, queues its processed output and spends fuel
                    // locally.
                    for (int i = 0; i < batch; i++)
                    {
                        string ore = smelter.GetQueuedOre();
                        if (!string.IsNullOrEmpty(ore))
                        {
                            smelter.RemoveOneOre();
                            smelter.QueueProcessed(ore);
                            if (hasFuel) { fuel -= fuelPer; }
                            produced++;
                            // machinesRun counts processed items, not stations.
                            machinesRun++;
                        }
                    }

                    // Fuel is written back once after the batch, never below zero.
                    if (hasFuel) { smelter.SetFuel(Mathf.Max(0f, fuel)); }

                    // Single SpawnProcessed call after the batch.
                    if (produced > 0) smelter.SpawnProcessed();
                }

                // 2. Бочки для брожения (Fermenter active brewing)
                Fermenter fermenter = col.GetComponentInParent<Fermenter>();
                // Each fermenter is handled once; only one that is actively fermenting is changed.
                if (fermenter != null && !processedFermenters.Contains(fermenter) && fermenter.m_nview != null && fermenter.m_nview.IsValid())
                {
                    processedFermenters.Add(fermenter);
                    if (fermenter.GetStatus() == Fermenter.Status.Fermenting)
                    {
                        fermenter.m_nview.ClaimOwnership();

                        // Back-date the start timestamp by the full duration plus 10s
                        long nowTicks = ZNet.instance.GetTime().Ticks;
                        // Duration plus 10 seconds converted at 10,000,000 ticks per second.
                        // Example: 2400 s gives 24,100,000,000 ticks subtracted from now.
                        long reductionTicks = (long)((fermenter.m_fermentationDuration + 10f) * 1e7);
                        // When the current time is shorter than that, the start becomes tick 1 and
                        // the local duration is zeroed so it still reads as done.
                        long newStart = (nowTicks > reductionTicks) ? nowTicks - reductionTicks : 1L;

                        fermenter.m_nview.GetZDO().Set(ZDOVars.s_startTime, newStart);
                        if (nowTicks <= reductionTicks) fermenter.m_fermentationDuration = 0f;

                        machinesRun++;
                    }
                }
            }

            if (machinesRun > 0)
            {
                // One charge for all processed units; Crafting XP is 0.5 per unit.
                RunescapeMagicPlugin.TryConsumeResources(player, staminaCost, healthCost);
                player.RaiseSkill(Skills.SkillType.Crafting, machinesRun * 0.5f);
                player.Message(MessageHud.MessageType.Center, $"Овердрайв обработал механизмов/ресурсов: {machinesRun}");
            }
            else if (noFuel)
            {
                player.Message(MessageHud.MessageType.Center, "В печах нет угля/топлива для переплавки!");
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "В радиусе действия нет загруженных механизмов или бочек!");
            }
        }

        #endregion

        #region Magic Projectile System

        /// <summary>
        /// Запуск снаряда заклинания. Луч камеры находит первую цель; снаряд летит от глаз к ней
        /// до первого столкновения. onImpact получает точку попадания и коллайдер (или null, если цели нет в пределах дальности).
        /// </summary>
        public static void LaunchMagicProjectile(Player player, float maxRange, Action<Vector3, Collider> onImpact)
        {
            // With no player nothing is launched and the callback never runs; the range is capped
            // at 35 m.
            if (player == null) return;
            float cappedRange = Mathf.Min(maxRange, MaxProjectileRange);
            RunescapeMagicPlugin.Instance.StartCoroutine(MagicProjectileRoutine(player, cappedRange, onImpact));
        }

        /// <summary>
        /// Finds a target with a camera ray, then moves a point from the eye toward it at 120 m/s,
        /// raycasting each step. The callback fires once with the first blocking hit, the aimed
        /// target, or the end point with a null collider.
        /// </summary>
        private static IEnumerator MagicProjectileRoutine(Player player, float maxRange, Action<Vector3, Collider> onImpact)
        {
            Transform camT = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            Vector3 srcCam = camT.position;
            Vector3 camForward = camT.forward;
            Vector3 eyePoint = player.GetEyePoint();
            // The mask excludes character, UI, pathfinding and smoke layers, so rays pass through
            // creatures and players.
            int mask = ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_trigger",
                                          "UI", "pathfinding", "smoke");

            // === Camera raycast: target = first valid hit along the aim line ===
            Vector3 aimTarget = srcCam + camForward * maxRange;       // fallback: point at max range
            Collider targetCollider = null;
            // Starts 1 m in front of the camera and reaches 100 m; RaycastAll returns hits in no
            // set order, hence the sort by distance.
            RaycastHit[] eyeHits = Physics.RaycastAll(
                srcCam + camForward * 1.0f, camForward, 100f, mask);
            if (eyeHits != null && eyeHits.Length > 0)
            {
                Array.Sort(eyeHits, delegate (RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
                foreach (RaycastHit hit in eyeHits)
                {
                    if (hit.collider == null) continue;
                    // Skips the caster's own colliders, any Player, and points not ahead of the
                    // eye, such as objects between a third-person camera and the player.
                    if (hit.collider.transform.root == player.transform) continue;
                    if (hit.collider.GetComponentInParent<Player>() != null) continue; // safeguard: never target own gear
                    Vector3 toHit = hit.point - eyePoint;
                    if (Vector3.Dot(camForward, toHit) <= 0.1f) continue; // behind the player
                    aimTarget = hit.point;
                    targetCollider = hit.collider;
                    break;
                }
            }

            // === Fly source: slightly in front of the eye point ===
            Vector3 currentPos = eyePoint + camForward * 0.4f;
            // Flight runs from the eye toward the target; if they coincide the camera forward is
            // used.
            Vector3 flyDirection = (aimTarget - currentPos).normalized;
            if (flyDirection.sqrMagnitude < 0.01f) flyDirection = camForward;

            // Example: a target 20 m from the eye is in range, so the flight lasts 20 m and ends
            // exactly at it; a target 60 m away stops after 35 m with a null collider.
            float targetDist = Vector3.Distance(currentPos, aimTarget);
            bool targetWithinRange = targetDist <= maxRange;
            float actualMaxRange = targetWithinRange ? targetDist : maxRange;
            // At 120 m/s a 35 m flight takes about 0.29 s.
            const float speed = 120f;
            float traveled = 0f;

            while (traveled < actualMaxRange)
            {
                float moveStep = speed * Time.deltaTime;
                // The last step is clipped so travel never exceeds the limit.
                if (traveled + moveStep > actualMaxRange) moveStep = actualMaxRange - traveled;

                // Condition check BEFORE advancing
                if (Physics.Raycast(currentPos, flyDirection, out RaycastHit hitInfo, moveStep, mask))
                {
                    // A blocking hit on this step, other than the player, ends the flight at the
                    // real hit point and collider.
                    if (hitInfo.collider != null && hitInfo.collider.transform.root != player.transform &&
                        hitInfo.collider.GetComponentInParent<Player>() == null)
                    {
                        onImpact?.Invoke(hitInfo.point, hitInfo.collider);
                        yield break;
                    }
                }

                // Advance + final-hit check AFTER advancing
                currentPos += flyDirection * moveStep;
                traveled += moveStep;

                // At the end of the flight, land exactly at the aimed target when it was within range.
                if (targetWithinRange && traveled >= actualMaxRange - 0.01f)
                {
                    // Within range, the impact snaps to the aimed point and the collider found by
                    // the camera ray.
                    onImpact?.Invoke(aimTarget, targetCollider);
                    yield break;
                }

                // One step per frame; a flight that leaves the loop without snapping reaches the
                // code below, which reports either the aimed target or the final position with no
                // collider.
                yield return null;
            }

            // Flight ended: land at the target if in range, otherwise at the final position without a collider.
            if (targetWithinRange) onImpact?.Invoke(aimTarget, targetCollider);
            else onImpact?.Invoke(currentPos, null);
        }

        // Точка прицеливания без побочных эффектов (та же математика луча, что и у снаряда).
        private static Vector3 GetAimPoint(Player player, float maxDistance)
        {
            // Same ray and filters as the projectile, but returns a point at once: the hit point
            // when it lies within the capped range of the eye, otherwise the point at that range
            // straight ahead of the eye.
            float cappedRange = Mathf.Min(maxDistance, MaxProjectileRange);
            Transform camT = GameCamera.instance != null ? GameCamera.instance.transform : player.transform;
            Vector3 srcCam = camT.position;
            Vector3 camForward = camT.forward;
            Vector3 eyePoint = player.GetEyePoint();
            int mask = ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_trigger",
                                          "UI", "pathfinding", "smoke");
            RaycastHit[] hits = Physics.RaycastAll(srcCam + camForward * 1.0f, camForward, 100f, mask);
            if (hits != null && hits.Length > 0)
            {
                Array.Sort(hits, delegate (RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    if (hit.collider.transform.root == player.transform) continue;
                    if (hit.collider.GetComponentInParent<Player>() != null) continue;
                    Vector3 toHit = hit.point - eyePoint;
                    if (Vector3.Dot(camForward, toHit) <= 0.1f) continue;
                    float hitDist = toHit.magnitude;
                    // Range-capped point
                    return hitDist <= cappedRange ? hit.point : eyePoint + camForward * cappedRange;
                }
            }
            return eyePoint + camForward * cappedRange;
        }

        #endregion

        #region Repair Effects

        /// <summary>
        /// Plays the workbench's repair-done effect at the point by walking from the hammer item to
        /// its piece table to the workbench piece; any missing link skips the sound, and exceptions
        /// are swallowed.
        /// </summary>
        public static void PlayRepairSound(Vector3 point)
        {
            try
            {
                if (ObjectDB.instance != null)
                {
                    GameObject hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
                    if (hammerPrefab != null && hammerPrefab.TryGetComponent<ItemDrop>(out var drop) &&
                        drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        PieceTable pt = drop.m_itemData.m_shared.m_buildPieces;
                        if (pt != null && pt.m_pieces != null)
                        {
                            GameObject workbench = pt.m_pieces.Find(delegate (GameObject p) { return p != null && p.name == "piece_workbench"; });
                            if (workbench != null && workbench.TryGetComponent<CraftingStation>(out var cs) && cs.m_repairItemDoneEffects != null)
                            {
                                cs.m_repairItemDoneEffects.Create(point, Quaternion.identity);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        #endregion

        #region Private Reflection Members

        // Germination back-dating offset: one hour in ticks.
        private const long GerminationInstantGrowOffsetTicks = TimeSpan.TicksPerHour;

        // Cached reflection, avoids per-call lookup.
        private static readonly MethodInfo _mr5UpdateMeshMethod = typeof(MineRock5).GetMethod(
            "UpdateMesh",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// One deferred break from the ore blast; the routine collects them, sorts by Distance and
        /// then runs DestroyAction.
        /// </summary>
        private class BlastChunk
        {
            /// <summary>
            /// Distance from the blast centre, used only to order the breaks centre-outward.
            /// </summary>
            public float Distance;
            /// <summary>
            /// Pickaxes XP added to the total for this chunk when the list is run.
            /// </summary>
            public float XpGain;
            /// <summary>
            /// Runs after earlier chunks may have changed or destroyed the same rock, so each
            /// action re-checks its target.
            /// </summary>
            public Action DestroyAction;
        }

        #endregion
    }
}
