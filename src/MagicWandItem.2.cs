/*
 * Builds a wand item from a clone of the game's Club prefab and registers it with the game through
 * Harmony postfixes. When ZNetScene wakes, the wand prefab is created once, cached in a static
 * field, and added to the scene's prefab list and its name-hash map. The ObjectDB Awake and
 * CopyOtherDB patches then reuse that cached prefab to add the item and a workbench recipe, so
 * they do nothing until the scene step has produced it. When the local player spawns, they are
 * taught the recipe, and two tooltip postfixes replace the text the game shows for the wand.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RunescapeMagicValheim
{
    // Гармоничные патчи для создания, регистрации и эффектов Волшебной палочки (BepInEx Harmony Patch)
    [HarmonyPatch]
    public static class MagicWandItem
    {
        /// <summary>
        /// Shared by every patch. It is created on the first successful ZNetScene Awake and reused
        /// after that, so later scenes and ObjectDB registration all refer to the same object.
        /// </summary>
        private static GameObject _wandPrefab;
        /// <summary>
        /// Inactive parent that survives scene loads. Clones placed under it stay inactive in the
        /// hierarchy and are not destroyed when a scene unloads.
        /// </summary>
        private static GameObject _prefabContainer;

        // Внедрение префаба палочки прямо в глобальную ZNetScene при запуске игры (Awake)
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void OnZNetSceneAwakePostfix(ZNetScene __instance)
        {
            if (__instance == null) return;
            try
            {
                // Stays null if Club could not be found, so the next Awake tries again.
                if (_wandPrefab == null)
                {
                    _wandPrefab = CreateWandPrefab(__instance);
                }

                // The prefab goes into both the list and the map keyed by the stable hash of its
                // name, so it can be found either way. The Contains check avoids adding a second
                // entry when the list already holds it.
                if (_wandPrefab != null && !__instance.m_prefabs.Contains(_wandPrefab))
                {
                    __instance.m_prefabs.Add(_wandPrefab);
                    __instance.m_namedPrefabs[_wandPrefab.name.GetStableHashCode()] = _wandPrefab;
                }
                
                // Индексируем деревья-заглушки для заклинания Осколок (Splinter)
                SpellMechanics.IndexTreeStubs(__instance);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the game's own Awake still completes. If
                // creation throws, the tree stubs are not indexed for this scene.
                RunescapeMagicPlugin.Log.LogError($"[MagicWandItem] Ошибка инициализации префаба в ZNetScene: {ex}");
            }
        }

        // Регистрация в глобальной базе предметов (ObjectDB.Awake) и рецепта верстака
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void OnObjectDBAwakePostfix(ObjectDB __instance)
        {
            try
            {
                // Returns early until ZNetScene has produced the prefab and the database has
                // items, so this call may do nothing.
                RegisterItemAndRecipe(__instance);
            }
            catch (Exception ex)
            {
                RunescapeMagicPlugin.Log.LogError($"[MagicWandItem] Ошибка регистрации в ObjectDB.Awake: {ex}");
            }
        }

        // Регистрация при локальной сессии игрока
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        public static void OnObjectDBCopyPostfix(ObjectDB __instance)
        {
            try
            {
                // Uses the same registration as Awake. The name checks inside keep the item and
                // recipe from being added twice when both patches run on one database.
                RegisterItemAndRecipe(__instance);
            }
            catch (Exception ex)
            {
                RunescapeMagicPlugin.Log.LogError($"[MagicWandItem] Ошибка регистрации в ObjectDB.CopyOtherDB: {ex}");
            }
        }

        // Гарантия того, что игрок всегда знает рецепт на верстаке
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void OnPlayerSpawnedPostfix(Player __instance)
        {
            // Only the local player is taught the recipe; other spawned players are ignored.
            if (__instance != Player.m_localPlayer || ObjectDB.instance == null) return;
            
            string recipeName = "Recipe_RunescapeMagicWand";
            Recipe r = ObjectDB.instance.m_recipes?.Find(rec => rec != null && rec.name == recipeName);
            // Known recipes are checked by the item's display name, so this compares against the
            // name assigned in CreateWandPrefab.
            if (r != null && !__instance.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name))
            {
                __instance.AddKnownRecipe(r);
            }
        }

        // Создает префаб палочки на основе дубинки (Club) с магическим свечением
        private static GameObject CreateWandPrefab(ZNetScene znet)
        {
            // Without Club there is nothing to clone, and returning null leaves _wandPrefab unset.
            GameObject clubPrefab = znet.GetPrefab("Club");
            if (clubPrefab == null) return null;

            // Ленивая инициализация контейнера, чтобы не забивать активную сцену лишними объектами
            if (_prefabContainer == null)
            {
                _prefabContainer = new GameObject("RunescapeMagicPrefabContainer");
                UnityEngine.Object.DontDestroyOnLoad(_prefabContainer);
                _prefabContainer.SetActive(false);
            }

            // Instantiating under the inactive container gives a full copy of Club, including its
            // ItemDrop, that stays out of the live scene.
            GameObject wand = UnityEngine.Object.Instantiate(clubPrefab, _prefabContainer.transform);
            wand.name = "RunescapeMagicWand";
            
            Material clonedMaterial = null;
            // Only the first MeshRenderer found, inactive ones included, is reshaped and
            // recoloured.
            MeshRenderer mr = wand.GetComponentInChildren<MeshRenderer>(true);
            if (mr != null)
            {
                mr.transform.localRotation = Quaternion.identity;
                // Slims the club into a stick: 40% of its size on local X and Y, 50% on local Z.
                mr.transform.localScale = new Vector3(0.4f, 0.4f, 0.5f);

                // Геометрический разворот меша палочки на 180 градусов
                try
                {
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        // The shared mesh is copied first so the edit leaves the Club mesh used by
                        // other objects unchanged.
                        Mesh flippedMesh = UnityEngine.Object.Instantiate(mf.sharedMesh);
                        Vector3[] vertices = flippedMesh.vertices;
                        Vector3[] normals = flippedMesh.normals;

                        if (vertices != null && vertices.Length > 0)
                        {
                            // Axis-aligned bounding box of all vertices. Its centre on each axis
                            // is the pivot for the mirroring below.
                            Vector3 min = vertices[0];
                            Vector3 max = vertices[0];
                            for (int i = 1; i < vertices.Length; i++)
                            {
                                min = Vector3.Min(min, vertices[i]);
                                max = Vector3.Max(max, vertices[i]);
                            }
                            // The longest side of the box picks the branch, and ties go to Z
                            // first, then Y.
                            Vector3 dims = max - min;

                            // Определяем основную продольную ось палочки
                            if (dims.z >= dims.x && dims.z >= dims.y)
                            {
                                // Зеркально отражаем палочку вдоль оси Z (180 градусов вокруг локальной оси Y)
                                float sumZ = min.z + max.z;
                                float sumX = min.x + max.x;
                                // Mirroring two coordinates about the box centre is a 180 degree
                                // turn about the third axis (here Y). The mesh keeps its
                                // handedness, so the triangle winding can stay as it is. Example:
                                // min.z -0.1 and max.z 0.9 give sumZ 0.8, so a vertex at z 0.9
                                // moves to -0.1 and the box stays in the same place.
                                for (int i = 0; i < vertices.Length; i++)
                                {
                                    vertices[i].z = sumZ - vertices[i].z;
                                    vertices[i].x = sumX - vertices[i].x;
                                    if (normals != null && i < normals.Length)
                                    {
                                        // Normals get the same two sign flips so lighting follows
                                        // the turned surface.
                                        normals[i].z = -normals[i].z;
                                        normals[i].x = -normals[i].x;
                                    }
                                }
                            }
                            else if (dims.y >= dims.x && dims.y >= dims.z)
                            {
                                // Зеркально отражаем вдоль оси Y
                                float sumY = min.y + max.y;
                                // This branch mirrors Y and X, which is a half turn about Z.
                                float sumX = min.x + max.x;
                                for (int i = 0; i < vertices.Length; i++)
                                {
                                    vertices[i].y = sumY - vertices[i].y;
                                    vertices[i].x = sumX - vertices[i].x;
                                    if (normals != null && i < normals.Length)
                                    {
                                        normals[i].y = -normals[i].y;
                                        normals[i].x = -normals[i].x;
                                    }
                                }
                            }
                            else
                            {
                                // Зеркально отражаем вдоль оси X
                                float sumX = min.x + max.x;
                                // This branch mirrors X and Z, a half turn about Y, the same as
                                // the Z branch.
                                float sumZ = min.z + max.z;
                                for (int i = 0; i < vertices.Length; i++)
                                {
                                    vertices[i].x = sumX - vertices[i].x;
                                    vertices[i].z = sumZ - vertices[i].z;
                                    if (normals != null && i < normals.Length)
                                    {
                                        normals[i].x = -normals[i].x;
                                        normals[i].z = -normals[i].z;
                                    }
                                }
                            }

                            flippedMesh.vertices = vertices;
                            // Normals are written back only when there is exactly one per vertex;
                            // otherwise the copy keeps its original normals.
                            if (normals != null && normals.Length == vertices.Length)
                            {
                                flippedMesh.normals = normals;
                            }
                            // Mesh bounds are stored separately from the vertices, so they must be
                            // recomputed after the vertices move, or culling would use the old
                            // box.
                            flippedMesh.RecalculateBounds();
                            // From here sharedMesh is the turned copy, and AddMagicalTipEffect
                            // reads it to place the orb.
                            mf.sharedMesh = flippedMesh;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed turn is only a warning. The wand is still built, with the unturned
                    // mesh, because the assignment above is the last step.
                    RunescapeMagicPlugin.Log.LogWarning($"[MagicWandItem] Ошибка разворота меша: {ex}");
                }

                // Reading materials returns per-renderer copies, so the recolour does not reach
                // Club's own material. The first copy is kept as the template for the orb's glow
                // material.
                if (mr.materials != null && mr.materials.Length > 0)
                {
                    clonedMaterial = mr.materials[0];
                    foreach (var m in mr.materials)
                    {
                        if (m != null) m.color = new Color(0.24f, 0.18f, 0.32f); // Цвет самого дерева (фиолетовый с чернотой)
                    }
                }
            }

            // Процедурный эффект магии на кончике палочки: светящийся магический сгусток
            AddMagicalTipEffect(wand.transform, mr, clonedMaterial);

            // Настраиваем параметры предмета ItemDrop
            ItemDrop id = wand.GetComponent<ItemDrop>();
            // Turns the cloned club into a light one-handed item with a single quality level and
            // no durability use.
            if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null)
            {
                var shared = id.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                // This display name is also what the tooltip patches, the IsRecipeKnown check and
                // the wand check in WandInputPatches compare against. Changing it here means
                // changing those strings too.
                shared.m_name = "Волшебная палочка";
                shared.m_description = "<color=#ffd700>Бытовая магия</color>\nПКМ — выбор заклинания\nЛКМ — сотворение магии";
                shared.m_weight = 0.5f;
                shared.m_maxQuality = 1;
                shared.m_useDurability = false;
                
                // Отключаем физический урон
                shared.m_damages = default(HitData.DamageTypes);
                // Damage was reset to all zeros just above. Block, parry bonus and deflection are
                // zeroed too, so the wand offers no defence.
                shared.m_timedBlockBonus = 0f;
                shared.m_deflectionForce = 0f;
                shared.m_blockPower = 0f;
                if (shared.m_attack != null)
                {
                    // Swinging the wand costs no stamina.
                    shared.m_attack.m_attackStamina = 0f;
                }

                // Подгружаем кастомную иконку
                Sprite customIcon = SpellRadialMenu.GetCustomSprite("magic_wand.png");
                // When the custom sprite is missing, the icon falls back to Torch, then Club. If
                // neither prefab has an ItemDrop, the icons copied from Club remain.
                if (customIcon != null)
                {
                    shared.m_icons = new Sprite[] { customIcon };
                }
                else
                {
                    // Запасной вариант: Факел или Дубинка
                    GameObject torchPrefab = znet.GetPrefab("Torch") ?? znet.GetPrefab("Club");
                    if (torchPrefab != null && torchPrefab.TryGetComponent<ItemDrop>(out ItemDrop torchId))
                    {
                        shared.m_icons = torchId.m_itemData.m_shared.m_icons;
                    }
                }
            }

            return wand;
        }

        // Создает светящийся сгусток магии на кончике палочки
        private static void AddMagicalTipEffect(Transform wandRoot, MeshRenderer wandMr, Material baseMat)
        {
            // Привязываем к дочернему объекту "attach", если он есть
            Transform attachTransform = wandRoot.Find("attach") ?? wandRoot;

            // Рождаем светящийся магический сгусток энергии
            GameObject tipOrb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            tipOrb.name = "MagicCoreOrb";
            // DestroyImmediate removes the sphere's collider at once rather than at the end of the
            // frame, so the orb takes no part in physics.
            UnityEngine.Object.DestroyImmediate(tipOrb.GetComponent<Collider>()); // Убираем коллайдер
            
            // The orb is parented without keeping its world position, so the localPosition set
            // below is measured in attach space.
            tipOrb.transform.SetParent(attachTransform, false);
            // Used when there is no mesh to read, or when no vertex lies at a positive distance
            // from the attach origin.
            Vector3 localPos = new Vector3(0f, 0f, 0.48f); // Исходное значение-резерв в конце рукояти на оси Z
            
            // Ищем наиболее удаленную от центра attach вершину меша
            if (wandMr != null)
            {
                MeshFilter mf = wandMr.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    // Starting at zero means the first vertex at any distance replaces the
                    // fallback position.
                    float maxDist = 0f;
                    Vector3[] verts = mf.sharedMesh.vertices;
                    for (int v = 0; v < verts.Length; v++)
                    {
                        // Each vertex goes from mesh space to world space and back into attach
                        // space. This brings in the renderer's new scale and any offset between
                        // the renderer and attach, so the orb lands on the real far end of the
                        // turned mesh.
                        Vector3 inAttach = attachTransform.InverseTransformPoint(wandMr.transform.TransformPoint(verts[v]));
                        // Squared length is enough to find the largest distance and avoids a
                        // square root.
                        float dist = inAttach.sqrMagnitude;
                        if (dist > maxDist)
                        {
                            maxDist = dist;
                            localPos = inAttach;
                        }
                    }
                }
            }

            tipOrb.transform.localPosition = localPos;
            // Shrinks Unity's unit sphere to 0.08 units across.
            tipOrb.transform.localScale = new Vector3(0.08f, 0.08f, 0.08f);

            MeshRenderer orbMr = tipOrb.GetComponent<MeshRenderer>();
            if (orbMr != null)
            {
                // Works on a copy of the wand material, or of the sphere's own material, so
                // recolouring the orb leaves the wand untouched.
                Material glowMat = baseMat != null 
                    ? new Material(baseMat) 
                    : new Material(orbMr.material);
                
                // Яркий кибер-циан
                glowMat.color = new Color(0.2f, 1f, 0.85f);
                // Emission is set only when the shader has that property. The colour is multiplied
                // by 2.5, so green 1 becomes 2.5, which pushes the orb past normal brightness.
                if (glowMat.HasProperty("_EmissionColor"))
                {
                    glowMat.EnableKeyword("_EMISSION");
                    glowMat.SetColor("_EmissionColor", new Color(0.2f, 1f, 0.85f) * 2.5f);
                }
                orbMr.material = glowMat;
            }

            // Добавляем магический круг света
            Light magicLight = tipOrb.AddComponent<Light>();
            // The point light sits on the orb itself, so it moves with the wand tip.
            magicLight.type = LightType.Point;
            magicLight.color = new Color(0.2f, 0.95f, 0.8f);
            magicLight.range = 3f;
            magicLight.intensity = 1.3f;
            magicLight.shadows = LightShadows.None;
        }

        // Регистрация префаба в ObjectDB и рецепта
        private static void RegisterItemAndRecipe(ObjectDB odb)
        {
            // With an empty item list there are no resources or workbench to look up yet, so
            // nothing is registered. A later Awake or CopyOtherDB call gets another chance.
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0 || _wandPrefab == null) return;

            // The name lookup keeps the item from being added twice. The hash map is updated too,
            // so hash lookups also find the item.
            if (odb.GetItemPrefab("RunescapeMagicWand") == null)
            {
                odb.m_items.Add(_wandPrefab);
                if (odb.m_itemByHash != null)
                {
                    odb.m_itemByHash[_wandPrefab.name.GetStableHashCode()] = _wandPrefab;
                }
            }

            // Регистрация рецепта на верстаке Крафта
            string recipeName = "Recipe_RunescapeMagicWand";
            // If a recipe with this name already exists, the method ends here, so the icon refresh
            // below runs only at first registration.
            if (odb.m_recipes != null && odb.m_recipes.Exists(r => r != null && r.name == recipeName))
            {
                return; // Рецепт уже зарегистрирован в ObjectDB
            }

            ItemDrop id = _wandPrefab.GetComponent<ItemDrop>();
            if (id == null) return;

            // Выбираем и проксируем иконку в прототип предмета
            Sprite cachedIcon = SpellRadialMenu.GetCustomSprite("magic_wand.png");
            // The custom sprite is applied again here in case it was not available when the prefab
            // was built.
            if (cachedIcon != null && id.m_itemData?.m_shared != null)
            {
                id.m_itemData.m_shared.m_icons = new Sprite[] { cachedIcon };
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = id;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            // A level 1 workbench is enough to craft the wand.
            recipe.m_minStationLevel = 1;

            // 1. Поиск верстака (Базовый верстак piece_workbench) в доступных рецептах
            if (recipe.m_craftingStation == null)
            {
                // Ищем в уже загруженных рецептах любое упоминание верстака Workbench
                Recipe workbenchRecipe = odb.m_recipes?.Find(r => r != null && r.m_craftingStation != null && r.m_craftingStation.name == "piece_workbench");
                // The station is first taken from any loaded recipe already bound to
                // piece_workbench. Otherwise it comes from the workbench piece in the Hammer build
                // table. If both lookups fail, the recipe is stored with no station.
                if (workbenchRecipe != null)
                {
                    recipe.m_craftingStation = workbenchRecipe.m_craftingStation;
                }
                else
                {
                    // Резервный способ: рыскаем в списке строек молотка
                    var hammerPrefab = odb.GetItemPrefab("Hammer");
                    if (hammerPrefab != null && hammerPrefab.TryGetComponent<ItemDrop>(out ItemDrop hammerId))
                    {
                        PieceTable pieceTable = hammerId.m_itemData?.m_shared?.m_buildPieces;
                        if (pieceTable != null && pieceTable.m_pieces != null)
                        {
                            GameObject wbPiece = pieceTable.m_pieces.Find(p => p != null && p.name == "piece_workbench");
                            if (wbPiece != null)
                            {
                                // The piece prefab carries the CraftingStation component that the
                                // recipe points to.
                                recipe.m_craftingStation = wbPiece.GetComponent<CraftingStation>();
                            }
                        }
                    }
                }
            }

            // 2. Ресурсы сборки
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // A resource missing from this database is skipped silently, so the recipe can end up
            // with fewer than these three requirements.
            AddRequirement(odb, reqs, "Wood", 10);
            AddRequirement(odb, reqs, "Resin", 4);
            AddRequirement(odb, reqs, "GreydwarfEye", 1);

            recipe.m_resources = reqs.ToArray();

            if (odb.m_recipes != null)
            {
                // Without a recipe list, the recipe is built but never stored.
                odb.m_recipes.Add(recipe);
            }
            
            RunescapeMagicPlugin.Log.LogInfo("Волшебная палочка и рецепт на верстаке успешно зарегистрированы! Стоимость: 10 Дерева, 4 Смолы, 1 Глаз грейдворфа.");
        }

        private static void AddRequirement(ObjectDB odb, List<Piece.Requirement> list, string resName, int amount)
        {
            // A requirement is added only when the named prefab exists and has an ItemDrop. The
            // per-level amount is set equal to the base amount.
            GameObject resPrefab = odb.GetItemPrefab(resName);
            if (resPrefab != null && resPrefab.TryGetComponent<ItemDrop>(out ItemDrop resDrop))
            {
                list.Add(new Piece.Requirement()
                {
                    m_resItem = resDrop,
                    m_amount = amount,
                    m_amountPerLevel = amount,
                    m_recover = true
                });
            }
        }

        // === Патчи описаний инвентаря (Тултипы на русском с цветовой раскраской) ===
        
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(int) })]
        [HarmonyPostfix]
        public static void OnItemGetTooltipPostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            // Matches on either the display name or the drop prefab name. It then discards the
            // game's text and shows the spell controls and the weight with one decimal, e.g. 0.5.
            if (__instance != null && __instance.m_shared != null)
            {
                if (__instance.m_shared.m_name == "Волшебная палочка" || (__instance.m_dropPrefab?.name == "RunescapeMagicWand"))
                {
                    __result = $"<color=#ffd700>Бытовая магия</color>\n\n<color=#ffffff>ПКМ</color> — выбор заклинания\n<color=#ffffff>ЛКМ</color> — сотворение магии\n\nВес: {__instance.m_shared.m_weight:0.0}";
                }
            }
        }

        // Статическая версия GetTooltip для инвентаря и горячей панели
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        public static void OnStaticGetTooltipPostfix(ItemDrop.ItemData item, ref string __result)
        {
            // Applies the same replacement to the static overload, which receives the item as a
            // parameter instead of as the instance.
            if (item != null && item.m_shared != null)
            {
                if (item.m_shared.m_name == "Волшебная палочка" || (item.m_dropPrefab?.name == "RunescapeMagicWand"))
                {
                    __result = $"<color=#ffd700>Бытовая магия</color>\n\n<color=#ffffff>ПКМ</color> — выбор заклинания\n<color=#ffffff>ЛКМ</color> — сотворение магии\n\nВес: {item.m_shared.m_weight:0.0}";
                }
            }
        }
    }
}
