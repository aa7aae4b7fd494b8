// Stand-in for Valheim's vanilla content: the item, piece and effect prefabs and the recipe that the plugin,
// the world and the host look up by name. Built once under the inactive root "VanillaPrefabs", so the
// templates never wake, update or get hit; built again if that root was destroyed.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public static partial class VanillaContent
{
    private static GameObject s_root;
    private static List<GameObject> s_prefabs = new List<GameObject>();
    private static List<Recipe> s_recipes = new List<Recipe>();

    public static List<GameObject> Prefabs { get { Build(); return s_prefabs; } }
    public static List<Recipe> Recipes { get { Build(); return s_recipes; } }

    public static GameObject Find(string name) => Prefabs.Find(p => p != null && p.name == name);

    // The world objects (trees, rocks, plants, stations, ...), written in the world files.
    static partial void BuildWorld(List<GameObject> prefabs);

    // Stackable items: prefab, name, type, weight, max stack, icon colour.
    private static readonly (string prefab, string name, ItemType type, float weight, int stack, Color color)[] s_stackables =
    {
        ("Wood", "Дерево", ItemType.Material, 2f, 50, new Color(0.55f, 0.38f, 0.2f)),
        ("FineWood", "Мелкая древесина", ItemType.Material, 2f, 50, new Color(0.8f, 0.65f, 0.4f)),
        ("RoundLog", "Сердцевина", ItemType.Material, 2f, 50, new Color(0.45f, 0.3f, 0.15f)),
        ("Resin", "Смола", ItemType.Material, 0.3f, 100, new Color(0.9f, 0.6f, 0.1f)),
        ("GreydwarfEye", "Глаз грейдворфа", ItemType.Material, 0.1f, 50, new Color(0.3f, 0.7f, 0.9f)),
        ("Stone", "Камень", ItemType.Material, 2f, 50, new Color(0.5f, 0.5f, 0.5f)),
        ("Flint", "Кремень", ItemType.Material, 1f, 50, new Color(0.35f, 0.35f, 0.4f)),
        ("CopperOre", "Медная руда", ItemType.Material, 10f, 30, new Color(0.7f, 0.4f, 0.25f)),
        ("TinOre", "Оловянная руда", ItemType.Material, 10f, 30, new Color(0.75f, 0.75f, 0.7f)),
        ("IronScrap", "Железный лом", ItemType.Material, 12f, 30, new Color(0.4f, 0.3f, 0.3f)),
        ("Copper", "Медь", ItemType.Material, 12f, 30, new Color(0.85f, 0.5f, 0.3f)),
        ("Tin", "Олово", ItemType.Material, 12f, 30, new Color(0.85f, 0.85f, 0.85f)),
        ("Iron", "Железо", ItemType.Material, 12f, 30, new Color(0.45f, 0.45f, 0.5f)),
        ("Bronze", "Бронза", ItemType.Material, 12f, 30, new Color(0.8f, 0.55f, 0.2f)),
        ("Coal", "Уголь", ItemType.Material, 2f, 50, new Color(0.1f, 0.1f, 0.1f)),
        ("SurtlingCore", "Ядро суртлинга", ItemType.Material, 5f, 20, new Color(1f, 0.4f, 0.1f)),
        ("DeerHide", "Оленья шкура", ItemType.Material, 1f, 50, new Color(0.6f, 0.45f, 0.3f)),
        ("Raspberries", "Малина", ItemType.Consumable, 0.1f, 50, new Color(0.85f, 0.1f, 0.2f)),
        ("Blueberries", "Черника", ItemType.Consumable, 0.1f, 50, new Color(0.2f, 0.25f, 0.8f)),
        ("Cloudberry", "Морошка", ItemType.Consumable, 0.1f, 50, new Color(1f, 0.75f, 0.3f)),
        ("Mushroom", "Гриб", ItemType.Consumable, 0.1f, 50, new Color(0.85f, 0.2f, 0.15f)),
        ("Carrot", "Морковь", ItemType.Consumable, 0.3f, 50, new Color(1f, 0.5f, 0.1f)),
        ("CarrotSeeds", "Семена моркови", ItemType.Material, 0.1f, 100, new Color(0.6f, 0.5f, 0.3f)),
        ("Barley", "Ячмень", ItemType.Material, 0.5f, 50, new Color(0.9f, 0.8f, 0.4f)),
        ("Dandelion", "Одуванчик", ItemType.Material, 0.1f, 50, new Color(1f, 0.9f, 0.2f)),
    };

    // Gear: prefab, name, type, skill, damage, tool tier, max durability, attack stamina, weight,
    // model size (a handle along +Z plus a head at its far end; zero head size: no head), colours.
    private static readonly (string prefab, string name, ItemType type, SkillType skill, HitData.DamageTypes damage, int tier,
        float durability, float stamina, float weight, Vector3 handle, Vector3 head, Color handleColor, Color headColor)[] s_gear =
    {
        ("Club", "Дубина", ItemType.OneHandedWeapon, SkillType.Clubs, Dmg(blunt: 12f), 0, 100f, 6f, 2f,
            new Vector3(0.06f, 0.06f, 0.7f), new Vector3(0.14f, 0.14f, 0.3f), new Color(0.5f, 0.33f, 0.18f), new Color(0.3f, 0.2f, 0.1f)),
        ("Torch", "Факел", ItemType.Torch, SkillType.Clubs, Dmg(blunt: 4f, fire: 15f), 0, 20f, 6f, 1f,
            new Vector3(0.05f, 0.05f, 0.6f), new Vector3(0.09f, 0.09f, 0.12f), new Color(0.5f, 0.35f, 0.2f), new Color(1f, 0.6f, 0.1f)),
        ("Hammer", "Молот", ItemType.Tool, SkillType.None, default, 0, 100f, 0f, 2f,
            new Vector3(0.05f, 0.05f, 0.5f), new Vector3(0.2f, 0.1f, 0.1f), new Color(0.55f, 0.4f, 0.2f), new Color(0.5f, 0.5f, 0.5f)),
        ("Cultivator", "Культиватор", ItemType.Tool, SkillType.None, default, 0, 200f, 0f, 2f,
            new Vector3(0.05f, 0.05f, 0.9f), new Vector3(0.2f, 0.04f, 0.1f), new Color(0.55f, 0.4f, 0.2f), new Color(0.7f, 0.45f, 0.25f)),
        ("AxeStone", "Каменный топор", ItemType.OneHandedWeapon, SkillType.Axes, Dmg(slash: 10f, chop: 15f), 0, 50f, 8f, 2f,
            new Vector3(0.05f, 0.05f, 0.6f), new Vector3(0.04f, 0.2f, 0.14f), new Color(0.55f, 0.4f, 0.2f), new Color(0.5f, 0.5f, 0.5f)),
        ("AxeFlint", "Кремневый топор", ItemType.OneHandedWeapon, SkillType.Axes, Dmg(slash: 15f, chop: 20f), 0, 100f, 8f, 2f,
            new Vector3(0.05f, 0.05f, 0.65f), new Vector3(0.04f, 0.22f, 0.15f), new Color(0.55f, 0.4f, 0.2f), new Color(0.35f, 0.35f, 0.4f)),
        ("AxeBronze", "Бронзовый топор", ItemType.OneHandedWeapon, SkillType.Axes, Dmg(slash: 25f, chop: 40f), 1, 150f, 8f, 2f,
            new Vector3(0.05f, 0.05f, 0.7f), new Vector3(0.04f, 0.25f, 0.18f), new Color(0.45f, 0.3f, 0.15f), new Color(0.8f, 0.55f, 0.2f)),
        ("AxeIron", "Железный топор", ItemType.OneHandedWeapon, SkillType.Axes, Dmg(slash: 35f, chop: 60f), 2, 175f, 8f, 2f,
            new Vector3(0.05f, 0.05f, 0.7f), new Vector3(0.04f, 0.26f, 0.2f), new Color(0.45f, 0.3f, 0.15f), new Color(0.45f, 0.45f, 0.5f)),
        ("AxeBlackMetal", "Топор из черного металла", ItemType.OneHandedWeapon, SkillType.Axes, Dmg(slash: 45f, chop: 80f), 3, 200f, 8f, 2f,
            new Vector3(0.05f, 0.05f, 0.75f), new Vector3(0.04f, 0.28f, 0.2f), new Color(0.3f, 0.2f, 0.1f), new Color(0.15f, 0.15f, 0.18f)),
        ("BattleaxeCrystal", "Хрустальная секира", ItemType.TwoHandedWeapon, SkillType.Axes, Dmg(slash: 90f, chop: 60f), 3, 200f, 16f, 3.5f,
            new Vector3(0.06f, 0.06f, 1.3f), new Vector3(0.05f, 0.5f, 0.35f), new Color(0.3f, 0.3f, 0.35f), new Color(0.6f, 0.85f, 1f)),
        ("PickaxeAntler", "Кирка из рога", ItemType.TwoHandedWeapon, SkillType.Pickaxes, Dmg(pierce: 8f, pickaxe: 18f), 0, 100f, 10f, 2f,
            new Vector3(0.05f, 0.05f, 0.8f), new Vector3(0.5f, 0.06f, 0.08f), new Color(0.55f, 0.4f, 0.2f), new Color(0.9f, 0.85f, 0.75f)),
        ("PickaxeBronze", "Бронзовая кирка", ItemType.TwoHandedWeapon, SkillType.Pickaxes, Dmg(pierce: 12f, pickaxe: 25f), 1, 150f, 10f, 2f,
            new Vector3(0.05f, 0.05f, 0.8f), new Vector3(0.55f, 0.06f, 0.08f), new Color(0.45f, 0.3f, 0.15f), new Color(0.8f, 0.55f, 0.2f)),
        ("PickaxeIron", "Железная кирка", ItemType.TwoHandedWeapon, SkillType.Pickaxes, Dmg(pierce: 16f, pickaxe: 33f), 2, 175f, 10f, 2f,
            new Vector3(0.05f, 0.05f, 0.85f), new Vector3(0.6f, 0.06f, 0.08f), new Color(0.45f, 0.3f, 0.15f), new Color(0.45f, 0.45f, 0.5f)),
        ("PickaxeBlackMetal", "Кирка из черного металла", ItemType.TwoHandedWeapon, SkillType.Pickaxes, Dmg(pierce: 20f, pickaxe: 42f), 3, 200f, 10f, 2f,
            new Vector3(0.05f, 0.05f, 0.85f), new Vector3(0.6f, 0.06f, 0.08f), new Color(0.3f, 0.2f, 0.1f), new Color(0.15f, 0.15f, 0.18f)),
        ("ArmorLeatherChest", "Кожаная туника", ItemType.Chest, SkillType.None, default, 0, 400f, 0f, 5f,
            new Vector3(0.5f, 0.6f, 0.25f), Vector3.zero, new Color(0.6f, 0.45f, 0.3f), default),
        ("ArmorIronChest", "Железная чешуйчатая броня", ItemType.Chest, SkillType.None, default, 0, 1000f, 0f, 15f,
            new Vector3(0.5f, 0.6f, 0.25f), Vector3.zero, new Color(0.45f, 0.45f, 0.5f), default),
    };

    // The game's own texts that the stand-ins show.
    private static readonly (string key, string text)[] s_texts =
    {
        ("msg_notenoughstamina", "Недостаточно выносливости"), ("msg_added", "Получено"),
        ("msg_newrecipe", "Новый рецепт"), ("msg_skillup", "Навык улучшен"),
    };

    private static HitData.DamageTypes Dmg(float blunt = 0f, float slash = 0f, float pierce = 0f, float chop = 0f, float pickaxe = 0f, float fire = 0f) =>
        new HitData.DamageTypes { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_chop = chop, m_pickaxe = pickaxe, m_fire = fire };

    private static void Build()
    {
        if (s_root != null) return;
        s_root = new GameObject("VanillaPrefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);
        s_prefabs = new List<GameObject>();
        s_recipes = new List<Recipe>();
        foreach (var (key, text) in s_texts) Localization.instance.m_translations[key] = text;
        // These effect prefabs are bare empty GameObjects with no sound or particles, unlike the
        // game's effect prefabs, which play audio or visual effects when spawned.
        foreach (string fx in new[] { "sfx_axe_swing", "vfx_rock_destroyed", "sfx_rock_destroyed", "sfx_repair" })
            s_prefabs.Add(NewPrefab(fx));
        foreach (var row in s_stackables)
        {
            GameObject go = MakeItem(row.prefab, row.name, row.type, row.weight, row.color);
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = row.stack;
            AddModel(go, go.transform, new Color[] { row.color }, (Vector3.zero, new Vector3(0.2f, 0.12f, 0.2f)));
        }
        foreach (var row in s_gear) MakeGear(row);
        GameObject workbench = MakeWorkbench();
        // The hammer's piece table holds only the workbench, while in Valheim the hammer lists the
        // game's whole set of build pieces.
        Find("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = MakePieceTable("_HammerPieceTable", workbench);
        // Only one recipe is registered, while Valheim's object database holds a recipe for every
        // craftable item.
        s_recipes.Add(MakeRecipe("Recipe_ArmorLeatherChest", "ArmorLeatherChest", workbench.GetComponent<CraftingStation>(), ("DeerHide", 6)));
        BuildWorld(s_prefabs);
    }

    // A dormant prefab under the root, listed in Prefabs.
    private static GameObject NewPrefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        return go;
    }

    // An item prefab: ZNetView, ItemDrop with the item's data ("$item_<prefab>" names with translations),
    // an icon and a collider.
    private static GameObject MakeItem(string prefab, string name, ItemType type, float weight, Color iconColor)
    {
        GameObject go = NewPrefab(prefab);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        string token = "item_" + prefab.ToLowerInvariant();
        Localization.instance.m_translations[token] = name;
        // Every description is just the item name with a full stop, unlike the game's written item
        // descriptions.
        Localization.instance.m_translations[token + "_description"] = name + ".";
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + token;
        shared.m_description = "$" + token + "_description";
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_icons = new[] { MakeIcon(prefab, iconColor) };
        BoxCollider col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(0.3f, 0.3f, 0.3f);
        s_prefabs.Add(go);
        return go;
    }

    private static void MakeGear((string prefab, string name, ItemType type, SkillType skill, HitData.DamageTypes damage, int tier,
        float durability, float stamina, float weight, Vector3 handle, Vector3 head, Color handleColor, Color headColor) row)
    {
        GameObject go = MakeItem(row.prefab, row.name, row.type, row.weight, row.head == Vector3.zero ? row.handleColor : row.headColor);
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData;
        var shared = item.m_shared;
        shared.m_skillType = row.skill;
        shared.m_damages = row.damage;
        shared.m_toolTier = row.tier;
        shared.m_useDurability = true;
        shared.m_maxDurability = row.durability;
        shared.m_durabilityPerLevel = row.durability / 2f;
        shared.m_maxQuality = 4;
        shared.m_attack.m_attackStamina = row.stamina;
        bool weapon = row.type == ItemType.OneHandedWeapon || row.type == ItemType.TwoHandedWeapon || row.type == ItemType.Torch;
        if (weapon)
        {
            // Every weapon, torch included, gets the same block power, parry bonus and deflection
            // force, whereas in Valheim these differ from weapon to weapon.
            shared.m_blockPower = 10f;
            shared.m_timedBlockBonus = 2f;
            shared.m_deflectionForce = 20f;
        }
        item.m_durability = item.GetMaxDurability();
        go.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, row.handle.z + row.head.z);

        // The held model: an "attach" child with the handle from the grip along +Z and the head at its end.
        GameObject attach = new GameObject("attach");
        attach.transform.SetParent(go.transform, false);
        var handle = (new Vector3(0f, 0f, row.handle.z * 0.5f), row.handle);
        if (row.head == Vector3.zero) AddModel(go, attach.transform, new[] { row.handleColor }, handle);
        else AddModel(go, attach.transform, new[] { row.handleColor, row.headColor }, handle, (new Vector3(0f, 0f, row.handle.z + row.head.z * 0.5f), row.head));
    }

    // The workbench piece: a crafting station (build range 20, repair effect) the hammer can build.
    private static GameObject MakeWorkbench()
    {
        GameObject go = NewPrefab("piece_workbench");
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        Localization.instance.m_translations["piece_workbench"] = "Верстак";
        go.AddComponent<Piece>();
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        station.m_rangeBuild = 20f;
        station.m_repairItemDoneEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find("sfx_repair") } } };
        BoxCollider col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(2f, 1f, 1f);
        col.center = new Vector3(0f, 0.5f, 0f);
        AddModel(go, go.transform, new[] { new Color(0.6f, 0.45f, 0.25f) }, (new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f)));
        s_prefabs.Add(go);
        return go;
    }

    // A piece table lives under the root but isn't a scene prefab.
    private static PieceTable MakePieceTable(string name, params GameObject[] pieces)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        PieceTable table = go.AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        return table;
    }

    private static Piece.Requirement Requirement(string item, int amount) =>
        new Piece.Requirement { m_resItem = Find(item).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amount, m_recover = true };

    private static Recipe MakeRecipe(string name, string item, CraftingStation station, params (string item, int amount)[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = name;
        recipe.m_item = Find(item).GetComponent<ItemDrop>();
        recipe.m_craftingStation = station;
        recipe.m_resources = System.Array.ConvertAll(resources, r => Requirement(r.item, r.amount));
        return recipe;
    }

    // A one-colour icon.
    private static Sprite MakeIcon(string name, Color color)
    {
        // Icons are a flat single-colour 8×8 texture instead of the game's drawn item icons.
        Texture2D tex = new Texture2D(8, 8);
        for (int x = 0; x < 8; x++)
            for (int y = 0; y < 8; y++)
                tex.SetPixel(x, y, color);
        tex.Apply();
        Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    // A MeshFilter + MeshRenderer on `holder`: one box per part (centre, size), each part its own
    // sub-mesh and material.
    private static void AddModel(GameObject prefab, Transform holder, Color[] colors, params (Vector3 center, Vector3 size)[] parts)
    {
        // Models are plain coloured boxes on the Standard shader, instead of the game's modelled
        // meshes and materials.
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var triangles = new List<int[]>();
        foreach (var (center, size) in parts) triangles.Add(AddBox(vertices, normals, center, size));
        Mesh mesh = new Mesh();
        mesh.name = prefab.name;
        mesh.vertices = vertices.ToArray();
        mesh.normals = normals.ToArray();
        mesh.subMeshCount = parts.Length;
        for (int i = 0; i < parts.Length; i++) mesh.SetTriangles(triangles[i], i);
        mesh.RecalculateBounds();
        holder.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        Material[] materials = new Material[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            materials[i] = new Material(Shader.Find("Standard")) { name = prefab.name + "_mat" + i, color = colors[i] };
        holder.gameObject.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }

    // Adds a box as 6 faces of 4 vertices with face normals; returns its triangles.
    private static int[] AddBox(List<Vector3> vertices, List<Vector3> normals, Vector3 center, Vector3 size)
    {
        var tris = new List<int>();
        Vector3 h = size * 0.5f;
        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
        for (int a = 0; a < 3; a++)
        {
            Vector3 n = axes[a], u = axes[(a + 1) % 3], v = axes[(a + 2) % 3];
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 normal = n * sign;
                Vector3 c = center + Vector3.Scale(normal, h);
                Vector3 du = Vector3.Scale(u, h), dv = Vector3.Scale(v, h);
                int start = vertices.Count;
                vertices.Add(c - du - dv); vertices.Add(c + du - dv); vertices.Add(c + du + dv); vertices.Add(c - du + dv);
                for (int k = 0; k < 4; k++) normals.Add(normal);
                if (sign > 0) tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
                else tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
        }
        return tris.ToArray();
    }
}
