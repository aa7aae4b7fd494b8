/*
 * Builds a one-handed wand item at runtime by cloning the game's Club prefab, then wires it into
 * the game's registries through Harmony postfixes. The first ZNetScene.Awake builds the prefab
 * into the static _wandPrefab and registers it for network lookup. The ObjectDB hooks add that
 * same prefab and a workbench recipe, and they return early while _wandPrefab is still null. When
 * the local player spawns, they are given the recipe if they do not know it yet. Two tooltip
 * postfixes replace the wand's tooltip text.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using System.Collections.Generic;

namespace RunescapeMagicValheim
{
    // Процедурный конструктор волшебной палочки:
    // Создает невидимый базовый префаб, БЕЗ зависимости от любого стороннего мода.
    // Встраивается полностью автоматически. Имеет фиксированные характеристики,
    // кастомное фиолетово-золотое окрашивание, эффект сияния и раннюю регистрацию иконки.
    [HarmonyPatch]
    public static class MagicWandItem
    {
        /// <summary>
        /// Built by the first ZNetScene.Awake and reused afterwards. It stays null if the Club
        /// prefab was not found, and then the next Awake tries again.
        /// </summary>
        private static GameObject _wandPrefab;
        /// <summary>
        /// Inactive parent that is kept across scene loads. Clones placed under it stay inactive,
        /// so the prefab itself never appears or runs its components in the world.
        /// </summary>
        private static GameObject _prefabContainer;

        // Патч на ZNetScene.Awake: Клонируем префаб и регистрируем его в сцене
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void OnZNetSceneAwakePostfix(ZNetScene __instance)
        {
            if (__instance == null) return;
            try
            {
                // Only the first successful build is kept, so later scene loads register the same
                // object again instead of cloning another copy.
                if (_wandPrefab == null)
                {
                    _wandPrefab = CreateWandPrefab(__instance);
                }

                // Both the prefab list and the map keyed by the name's stable hash are filled,
                // because network objects are looked up by that hash. The Contains check stops the
                // same list from getting a duplicate entry.
                if (_wandPrefab != null && !__instance.m_prefabs.Contains(_wandPrefab))
                {
                    __instance.m_prefabs.Add(_wandPrefab);
                    __instance.m_namedPrefabs[_wandPrefab.name.GetStableHashCode()] = _wandPrefab;
                }
                // Индексируем пни деревьев
                SpellMechanics.IndexTreeStubs(__instance);
            }
            catch (System.Exception ex)
            {
                // Any failure here, including one from tree-stub indexing, is logged instead of
                // being thrown out of the postfix.
                RunescapeMagicPlugin.Log.LogError($"[MagicWandItem] Ошибка инициализации префаба в ZNetScene: {ex}");
            }
        }

        // Патч на ObjectDB.Awake: Мгновенная регистрация в ЛЮБОМ ObjectDB.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void OnObjectDBAwakePostfix(ObjectDB __instance)
        {
            try
            {
                // Returns early on a database with no items, or before the wand prefab exists, so
                // this hook alone may register nothing.
                MagicWandItem.RegisterItemAndRecipe(__instance);
            }
            catch (System.Exception ex)
            {
                RunescapeMagicPlugin.Log.LogError($"[MagicWandItem] Ошибка регистрации в ObjectDB.Awake: {ex}");
            }
        }

        // Патч на ObjectDB.CopyOtherDB: для отложенных копий БД.
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        public static void OnObjectDBCopyPostfix(ObjectDB __instance)
        {
            try
            {
                // Covers databases that are filled by copying from another one after their own
                // Awake. The name checks inside make a second registration on the same database
                // add nothing.
                MagicWandItem.RegisterItemAndRecipe(__instance);
            }
            catch (System.Exception ex)
            {
                RunescapeMagicPlugin.Log.LogError($"[MagicWandItem] Ошибка регистрации в ObjectDB.CopyOtherDB: {ex}");
            }
        }

        // Патч на Player.OnSpawned: Авторазблокировка рецепта для существующих сейвов.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void OnPlayerSpawnedPostfix(Player __instance)
        {
            // Only the local player's known-recipe list is touched, and only once an ObjectDB
            // exists to search.
            if (__instance != Player.m_localPlayer || ObjectDB.instance == null) return;

            // Must match the name used in RegisterItemAndRecipe, or the lookup finds nothing and
            // the recipe is never unlocked.
            string recipeName = "Recipe_RunescapeMagicWand";
            Recipe recipe = ObjectDB.instance.m_recipes?.Find(r => r != null && r.name == recipeName);
            if (recipe != null)
            {
                // Known recipes are tracked by the item's display name, so this check uses m_name
                // rather than the recipe name.
                string itemName = recipe.m_item.m_itemData.m_shared.m_name;
                if (!__instance.IsRecipeKnown(itemName))
                {
                    __instance.AddKnownRecipe(recipe);
                }
            }
        }

        /// <summary>
        /// Returns null when the Club prefab is missing. Otherwise it returns a configured,
        /// inactive clone named with WandPrefabName.
        /// </summary>
        private static GameObject CreateWandPrefab(ZNetScene znet)
        {
            // Берём дубинку как базовый предмет, чтобы скопировать её каркас
            GameObject baseItem = znet.GetPrefab("Club");
            if (baseItem == null) return null;

            // Создаем скрытый родительский объект-контейнер (чтобы он ИГНОРИРОВАЛИСЬ при игровом старте)
            if (_prefabContainer == null)
            {
                _prefabContainer = new GameObject("RunescapeMagicPrefabContainer");
                GameObject.DontDestroyOnLoad(_prefabContainer);
                _prefabContainer.SetActive(false);
            }

            // The clone inherits Club's components, including ItemDrop and its attack data, which
            // are overridden below.
            GameObject wand = GameObject.Instantiate(baseItem, _prefabContainer.transform);
            wand.name = RunescapeMagicPlugin.WandPrefabName;

            Material baseMat = null;
            // Includes inactive children. Only the first mesh renderer found is reshaped and
            // recolored.
            MeshRenderer baseMr = wand.GetComponentInChildren<MeshRenderer>(true);
            if (baseMr != null)
            {
                // Сбрасываем поворот и задаём масштаб геометрии
                baseMr.transform.localRotation = Quaternion.identity;
                // Non-uniform shrink of the inherited geometry: 40% on x and y, 50% on z.
                baseMr.transform.localScale = new Vector3(0.4f, 0.4f, 0.5f);

                // Разворачиваем копию меша палочки на 180 градусов
                try
                {
                    MeshFilter mf = baseMr.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        // Works on a copy, so the Club's own shared mesh, used by every real club,
                        // is not altered.
                        Mesh mesh = Object.Instantiate(mf.sharedMesh);
                        Vector3[] vertices = mesh.vertices;
                        Vector3[] normals = mesh.normals;

                        if (vertices != null && vertices.Length > 0)
                        {
                            // Находим границы меша
                            Vector3 min = vertices[0];
                            // The axis-aligned bounds of all vertices give both the longest axis
                            // and the mirror centres.
                            Vector3 max = vertices[0];
                            for (int v = 1; v < vertices.Length; v++)
                            {
                                min = Vector3.Min(min, vertices[v]);
                                max = Vector3.Max(max, vertices[v]);
                            }
                            // Because the checks use >=, ties go to z first, then to y. The
                            // longest axis is treated as the wand's length.
                            Vector3 size = max - min;

                            // Выбираем ось с максимальной длиной
                            if (size.z >= size.x && size.z >= size.y)
                            {
                                // Длинная ось Z: зеркалим вершины и нормали по осям Z и X
                                float midZ = min.z + max.z;
                                // Each mid value is min plus max, so v becomes (min+max)-v, which
                                // swaps the ends of that axis. With min.z=-0.1 and max.z=0.9, a
                                // vertex at 0.9 moves to -0.1 and one at -0.1 moves to 0.9.
                                // Flipping two axes at once is a 180-degree turn about the third
                                // axis, so triangle winding and facing stay intact; a single-axis
                                // mirror would invert them.
                                float midX = min.x + max.x;
                                for (int v = 0; v < vertices.Length; v++)
                                {
                                    vertices[v].z = midZ - vertices[v].z;
                                    vertices[v].x = midX - vertices[v].x;
                                    if (normals != null && v < normals.Length)
                                    {
                                        // Normals are only negated, not shifted, on the same two
                                        // axes, so lighting follows the turned surface. The length
                                        // check guards meshes that have fewer normals than
                                        // vertices.
                                        normals[v].z = -normals[v].z;
                                        normals[v].x = -normals[v].x;
                                    }
                                }
                            }
                            else if (size.y >= size.x && size.y >= size.z)
                            {
                                // Длинная ось Y: зеркалим по осям Y и X
                                float midY = min.y + max.y;
                                // The same two-axis flip with y as the length axis, which turns
                                // the mesh 180 degrees about z.
                                float midX = min.x + max.x;
                                for (int v = 0; v < vertices.Length; v++)
                                {
                                    vertices[v].y = midY - vertices[v].y;
                                    vertices[v].x = midX - vertices[v].x;
                                    if (normals != null && v < normals.Length)
                                    {
                                        normals[v].y = -normals[v].y;
                                        normals[v].x = -normals[v].x;
                                    }
                                }
                            }
                            else
                            {
                                // Длинная ось X: зеркалим по осям X и Z
                                float midX = min.x + max.x;
                                // Length along x: x and z are flipped, which is a 180-degree turn
                                // about y.
                                float midZ = min.z + max.z;
                                for (int v = 0; v < vertices.Length; v++)
                                {
                                    vertices[v].x = midX - vertices[v].x;
                                    vertices[v].z = midZ - vertices[v].z;
                                    if (normals != null && v < normals.Length)
                                    {
                                        normals[v].x = -normals[v].x;
                                        normals[v].z = -normals[v].z;
                                    }
                                }
                            }

                            mesh.vertices = vertices;
                            // Normals are written back only when there is one per vertex.
                            // Otherwise the copy keeps its original normals.
                            if (normals != null && normals.Length == vertices.Length)
                                mesh.normals = normals;

                            // Bounds are recomputed so that culling uses the moved vertices.
                            mesh.RecalculateBounds();
                            // The renderer now draws the turned copy. AddMagicalTipEffect later
                            // reads this same mesh to place the orb at the new tip.
                            mf.sharedMesh = mesh;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure here leaves the unturned mesh in place, and the wand is still
                    // built.
                    RunescapeMagicPlugin.Log.LogWarning($"[MagicWandItem] Ошибка разворота меша: {ex}");
                }

                // The first material becomes the template for the tip orb, and every non-null slot
                // is tinted dark violet.
                if (baseMr.materials != null && baseMr.materials.Length > 0)
                {
                    baseMat = baseMr.materials[0];
                    foreach (Material mat in baseMr.materials)
                    {
                        if (mat != null)
                        {
                            mat.color = new Color(0.24f, 0.18f, 0.32f);
                        }
                    }
                }
            }

            // Создаем светящийся кристалл-источник волшебства на кончике палочки
            AddMagicalTipEffect(wand.transform, baseMr, baseMat);

            // Настраиваем характеристики предмета
            ItemDrop id = wand.GetComponent<ItemDrop>();
            // Stats are set only when the clone has an ItemDrop with shared data. Otherwise the
            // prefab is returned with the Club's stats.
            if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null)
            {
                var shared = id.m_itemData.m_shared;
                // Переопределяем характеристики палочки принудительно и мгновенно:
                shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                // This display name is also how IsHoldingMagicWand and both tooltip patches
                // recognise the wand, so those literal checks must change with it.
                shared.m_name = "Волшебная палочка";
                shared.m_description = "<color=#ffd700>Бытовая магия</color>\nПКМ — выбор заклинания\nЛКМ — сотворение магии";
                shared.m_weight = 0.5f; // Предмет весит 0.5 кг
                // A max quality of 1 means there are no upgrade levels, and with durability off
                // the wand never wears out.
                shared.m_maxQuality = 1;
                shared.m_useDurability = false;
                // default clears every damage type, so any vanilla attack made with the wand deals
                // nothing.
                shared.m_damages = default;
                shared.m_timedBlockBonus = 0f;
                shared.m_deflectionForce = 0f;
                shared.m_blockPower = 0f;

                if (shared.m_attack != null)
                {
                    shared.m_attack.m_attackStamina = 0f; // Бесплатная атака (стамина 0)
                }

                // Загружаем собственную иконку из PNG
                Sprite customSprite = SpellRadialMenu.GetCustomSprite("magic_wand.png");
                // Icon order: the custom PNG first, then the Torch icon, then the Club icon. If
                // none of them resolve, the Club's inherited icons stay.
                if (customSprite != null)
                {
                    shared.m_icons = new Sprite[] { customSprite };
                }
                else
                {
                    // Иначе берём игровую иконку факела или дубинки
                    GameObject iconPrefab = znet.GetPrefab("Torch") ?? znet.GetPrefab("Club");
                    if (iconPrefab != null && iconPrefab.TryGetComponent<ItemDrop>(out ItemDrop idIcon))
                    {
                        shared.m_icons = idIcon.m_itemData.m_shared.m_icons;
                    }
                }
            }

            return wand;
        }

        // Процедурно создаём светящийся кристалл на кончике палочки — без внешних файлов
        private static void AddMagicalTipEffect(Transform wandRoot, MeshRenderer wandMr, Material baseMat)
        {
            // Transform.Find searches only direct children, so the orb attaches to a child named
            // attach if there is one, and otherwise to the wand root.
            Transform tipAnchor = wandRoot.Find("attach") ?? wandRoot;

            // Ядро-кристалл бирюзового цвета
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "MagicCoreOrb";
            // The collider is removed at once, so the orb has no physical presence on the prefab.
            Object.DestroyImmediate(core.GetComponent<Collider>());
            core.transform.SetParent(tipAnchor, false);

            // Находим самую удалённую от точки крепления вершину палочки
            Vector3 tipPos = new Vector3(0f, 0f, 0.48f);
            // The fallback tip (0, 0, 0.48) in anchor space is kept when there is no mesh, or when
            // no vertex lies farther from the anchor than zero.
            if (wandMr != null)
            {
                MeshFilter mf = wandMr.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    float maxDist = 0f;
                    Vector3[] vertices = mf.sharedMesh.vertices;
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        // Each vertex goes from mesh space to world space to anchor space, which
                        // takes both the renderer's rescale and the flipped mesh into account. The
                        // vertex farthest from the anchor becomes the tip.
                        Vector3 worldPos = wandMr.transform.TransformPoint(vertices[i]);
                        Vector3 localToTip = tipAnchor.InverseTransformPoint(worldPos);
                        // Squared length is enough to compare distances and avoids a square root.
                        float d = localToTip.sqrMagnitude;
                        if (d > maxDist)
                        {
                            maxDist = d;
                            tipPos = localToTip; // Точка на поверхности
                        }
                    }
                }
            }

            core.transform.localPosition = tipPos;
            // A uniform 0.08 scale in anchor space; any scale on the anchor also affects the orb's
            // final size.
            core.transform.localScale = new Vector3(0.08f, 0.08f, 0.08f);

            MeshRenderer coreMr = core.GetComponent<MeshRenderer>();
            if (coreMr != null)
            {
                // A new Material is made in either case, so tinting the orb changes neither the
                // wand's material nor the sphere's default one.
                Material coreMat = (baseMat != null) ? new Material(baseMat) : new Material(coreMr.material);
                coreMat.color = new Color(0.2f, 1.0f, 0.85f); // Цвет изумрудной магии
                // Emission is set only where the shader has _EmissionColor. The colour times 2.5
                // gives (0.5, 2.5, 2.125), above 1 on green and blue, so the orb glows.
                if (coreMat.HasProperty("_EmissionColor"))
                {
                    coreMat.EnableKeyword("_EMISSION");
                    coreMat.SetColor("_EmissionColor", new Color(0.2f, 1.0f, 0.85f) * 2.5f);
                }
                coreMr.material = coreMat;
            }

            // Добавляем освещение со спокойной силой свечения
            Light l = core.AddComponent<Light>();
            // A point light with range 3 and intensity 1.3, casting no shadows, travels with the
            // orb and lights the area around the tip.
            l.type = LightType.Point;
            l.color = new Color(0.2f, 0.95f, 0.8f);
            l.range = 3f;
            l.intensity = 1.3f;
            l.shadows = LightShadows.None;
        }

        /// <summary>
        /// Adds the wand to one ObjectDB and builds its recipe. Each step checks by name first, so
        /// repeated calls on the same database add nothing twice.
        /// </summary>
        private static void RegisterItemAndRecipe(ObjectDB odb)
        {
            // An empty item list or an unbuilt prefab means there is nothing to register yet, so
            // the method returns without changes.
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0 || _wandPrefab == null) return;

            // 1. Регистрируем сам префаб в базе данных Валхейма
            if (odb.GetItemPrefab(RunescapeMagicPlugin.WandPrefabName) == null)
            {
                odb.m_items.Add(_wandPrefab);
                // The hash map is kept in step with m_items, so lookups by hash also find the
                // wand.
                if (odb.m_itemByHash != null)
                {
                    odb.m_itemByHash[_wandPrefab.name.GetStableHashCode()] = _wandPrefab;
                }
            }

            // 2. Регистрируем ванильный рецепт крафта на верстаке
            string recipeName = "Recipe_RunescapeMagicWand";
            bool exists = odb.m_recipes != null && odb.m_recipes.Exists(r => r != null && r.name == recipeName);
            // Once the recipe exists the method stops, so the icon override and recipe setup below
            // run once per database.
            if (exists) return;

            ItemDrop itemDrop = _wandPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null) return;

            // Заменяем текстуру PNG на нужное кастомное изображение magic_wand.png
            Sprite customSprite = SpellRadialMenu.GetCustomSprite("magic_wand.png");
            // Puts the custom sprite on the prefab when it loads. If it does not load, the icon
            // chosen in CreateWandPrefab stays.
            if (customSprite != null)
            {
                if (itemDrop.m_itemData?.m_shared != null)
                {
                    itemDrop.m_itemData.m_shared.m_icons = new Sprite[] { customSprite };
                }
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = itemDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            // With level 1, any workbench level can craft the wand once a station is assigned.
            recipe.m_minStationLevel = 1;

            // Назначаем ваниллный верстак
            if (recipe.m_craftingStation == null)
            {
                // A fresh Recipe has no station, so this branch always runs. The workbench is
                // taken from any existing recipe that is crafted at piece_workbench.
                Recipe workbenchRecipe = odb.m_recipes?.Find(r => r != null && r.m_craftingStation != null && r.m_craftingStation.name == "piece_workbench");
                if (workbenchRecipe != null)
                {
                    recipe.m_craftingStation = workbenchRecipe.m_craftingStation;
                }
                else
                {
                    // Ищем верстак через молоток
                    GameObject hammerPrefab = odb.GetItemPrefab("Hammer");
                    // Fallback: the workbench piece in the Hammer's build table. If this also
                    // fails, the recipe keeps no crafting station.
                    if (hammerPrefab != null && hammerPrefab.TryGetComponent<ItemDrop>(out ItemDrop hammerDrop) && hammerDrop.m_itemData != null && hammerDrop.m_itemData.m_shared != null)
                    {
                        PieceTable hammerTable = hammerDrop.m_itemData.m_shared.m_buildPieces;
                        if (hammerTable != null && hammerTable.m_pieces != null)
                        {
                            GameObject wbPiece = hammerTable.m_pieces.Find(p => p != null && p.name == "piece_workbench");
                            if (wbPiece != null)
                            {
                                recipe.m_craftingStation = wbPiece.GetComponent<CraftingStation>();
                            }
                        }
                    }
                }
            }

            // Задаем стоимость: 10 Дерева (Wood), 4 Смолы (Resin), 1 Глаз Грейдворфа (GreydwarfEye)
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // AddRequirement skips any resource whose prefab or ItemDrop is missing, so the recipe
            // can end up with fewer than three costs.
            AddRequirement(odb, reqs, "Wood", 10);
            AddRequirement(odb, reqs, "Resin", 4);
            AddRequirement(odb, reqs, "GreydwarfEye", 1);
            recipe.m_resources = reqs.ToArray();

            if (odb.m_recipes != null)
            {
                // If m_recipes is null, the recipe is built but not added.
                odb.m_recipes.Add(recipe);
            }
            RunescapeMagicPlugin.Log.LogInfo("Волшебная палочка и рецепт на верстаке успешно зарегистрированы! Стоимость: 10 Дерева, 4 Смолы, 1 Глаз грейдворфа.");
        }

        /// <summary>
        /// Looks up the resource by prefab name. m_amountPerLevel equals the base amount, but with
        /// max quality 1 the wand has no upgrade levels.
        /// </summary>
        private static void AddRequirement(ObjectDB odb, List<Piece.Requirement> list, string resName, int amount)
        {
            GameObject resPrefab = odb.GetItemPrefab(resName);
            if (resPrefab != null && resPrefab.TryGetComponent<ItemDrop>(out ItemDrop resDrop))
            {
                list.Add(new Piece.Requirement
                {
                    m_resItem = resDrop,
                    m_amount = amount,
                    m_amountPerLevel = amount,
                    m_recover = true
                });
            }
        }

        // Добавление тултипа предмету (чтобы игрок видел назначение кнопок мыши)
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(int) })]
        [HarmonyPostfix]
        public static void OnItemGetTooltipPostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (__instance != null && __instance.m_shared != null)
            {
                // The wand is recognised by its display name or by its drop prefab name, and its
                // whole tooltip is replaced, not appended to.
                if (__instance.m_shared.m_name == "Волшебная палочка" || __instance.m_dropPrefab?.name == RunescapeMagicPlugin.WandPrefabName)
                {
                    // Weight is formatted with one decimal place, so 0.5 shows as 0.5 and 1 shows
                    // as 1.0.
                    __result = $"<color=#ffd700>Бытовая магия</color>\n\n<color=#ffffff>ПКМ</color> — выбор заклинания\n<color=#ffffff>ЛКМ</color> — сотворение магии\n\nВес: {__instance.m_shared.m_weight:0.0}";
                }
            }
        }

        // Защита от глобальной перезаписи статического описания Valheim
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        public static void OnStaticGetTooltipPostfix(ItemDrop.ItemData item, ref string __result)
        {
            // Harmony binds this postfix's item parameter to the original parameter of the same
            // name, so the name must stay item.
            if (item != null && item.m_shared != null)
            {
                // Uses the same match and the same text as the instance overload above, so both
                // tooltip paths show identical text.
                if (item.m_shared.m_name == "Волшебная палочка" || item.m_dropPrefab?.name == RunescapeMagicPlugin.WandPrefabName)
                {
                    __result = $"<color=#ffd700>Бытовая магия</color>\n\n<color=#ffffff>ПКМ</color> — выбор заклинания\n<color=#ffffff>ЛКМ</color> — сотворение магии\n\nВес: {item.m_shared.m_weight:0.0}";
                }
            }
        }
    }
}
