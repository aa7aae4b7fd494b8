// Stand-in for Valheim's world content: the trees, logs, stubs, bushes, rocks and ore veins, crops,
// berry bushes, saplings, stations, pieces, the SeedBed bed and a few creatures the spells act on,
// built with the items under the same dormant root. Each has a ZNetView, a collider of its size and
// its Valheim layer.
using System.Collections.Generic;
using SeedBed.Functions;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using Mod = HitData.DamageModifier;

public static partial class VanillaContent
{
    private static readonly Color s_bark = new Color(0.4f, 0.28f, 0.15f), s_leaf = new Color(0.2f, 0.5f, 0.2f),
        s_rock = new Color(0.5f, 0.5f, 0.52f), s_plank = new Color(0.65f, 0.5f, 0.3f), s_fur = new Color(0.35f, 0.3f, 0.25f);

    private static HitData.DamageModifiers Mods(Mod rest, Mod chop, Mod pickaxe) => new HitData.DamageModifiers
    {
        m_blunt = rest, m_slash = rest, m_pierce = rest, m_fire = rest, m_frost = rest, m_lightning = rest,
        m_poison = rest, m_spirit = rest, m_chop = chop, m_pickaxe = pickaxe,
    };

    // Items only the world needs: prefab, name, type, weight, max stack, colour.
    private static readonly (string prefab, string name, ItemType type, float weight, int stack, Color color)[] s_worldItems =
    {
        ("SilverOre", "Серебряная руда", ItemType.Material, 10f, 30, new Color(0.8f, 0.8f, 0.9f)),
        ("MeadBaseTasty", "Основа вкусной медовухи", ItemType.Material, 1f, 10, new Color(0.9f, 0.6f, 0.3f)),
        ("MeadTasty", "Вкусная медовуха", ItemType.Consumable, 1f, 10, new Color(1f, 0.7f, 0.3f)),
    };

    // Trees: health, axe tier, height, stub, log (length, health; it breaks into two halves that give
    // the wood), wood item and amount per half.
    private static readonly (string name, float health, int tier, float height, string stub, string log, float logLength, float logHealth, string wood, int woodPerHalf)[] s_trees =
    {
        ("Beech1", 100f, 0, 9f, "Beech_Stub", "BeechLog", 6f, 60f, "Wood", 5),
        ("FirTree", 150f, 0, 12f, "FirTree_Stub", "FirTreeLog", 8f, 80f, "Wood", 6),
        ("Oak1", 400f, 2, 11f, "Oak1_Stub", "OakLog", 8f, 200f, "FineWood", 8),
        // Only the stub index leads from its stub back to it (no name keyword finds "Pinetree_01").
        ("Pinetree_01", 200f, 1, 14f, "Pinetree_01_Stub", "PineTreeLog", 9f, 100f, "RoundLog", 6),
    };

    // Plain destructibles: Tree type (vegetation, chopped) or Default (rocks, pickaxe only).
    private static readonly (string name, DestructibleType type, float health, Vector3 size, string drop, int min, int max)[] s_destructibles =
    {
        ("Bush01", DestructibleType.Tree, 20f, new Vector3(2f, 1.5f, 2f), "Wood", 1, 1),
        ("shrub_2", DestructibleType.Tree, 10f, new Vector3(1f, 1f, 1f), null, 0, 0),
        ("old_trunk", DestructibleType.Tree, 80f, new Vector3(1.2f, 2.5f, 1.2f), "Wood", 3, 4),
        ("VineAsh", DestructibleType.Tree, 20f, new Vector3(0.6f, 2.5f, 0.6f), null, 0, 0),
        ("rock1", DestructibleType.Default, 50f, new Vector3(2.2f, 1.6f, 2.2f), "Stone", 3, 5),
    };

    // Pickables: item, amount, respawn minutes (0: a crop, used up when picked).
    private static readonly (string name, string item, int amount, float respawn, Vector3 size)[] s_pickables =
    {
        ("Pickable_Carrot", "Carrot", 1, 0f, new Vector3(0.4f, 0.5f, 0.4f)),
        ("Pickable_Barley", "Barley", 2, 0f, new Vector3(0.4f, 0.8f, 0.4f)),
        ("RaspberryBush", "Raspberries", 1, 300f, new Vector3(1.2f, 1.2f, 1.2f)),
        ("BlueberryBush", "Blueberries", 1, 300f, new Vector3(1f, 0.8f, 1f)),
    };

    // Saplings and what they grow into (growth seconds).
    private static readonly (string name, string grown, float growTime)[] s_plants =
    {
        ("sapling_carrot", "Pickable_Carrot", 4000f), ("sapling_barley", "Pickable_Barley", 4000f),
        ("Beech_Sapling", "Beech1", 3000f), ("Oak_Sapling", "Oak1", 6000f), ("VineAsh_sapling", "VineAsh", 5000f),
    };

    // Rocks of five hit areas (MineRock5): drop per area, pickaxe tier, health per area.
    private static readonly (string name, string ore, int tier, float health)[] s_rocks5 =
    {
        ("Rock_3", "Stone", 0, 50f), ("rock_copper", "CopperOre", 0, 80f), ("rock_tin", "TinOre", 0, 60f),
        ("mudpile", "IronScrap", 1, 80f), ("rock_iron", "IronScrap", 1, 100f), ("silvervein", "SilverOre", 2, 120f),
    };

    static partial void BuildWorld(List<GameObject> prefabs)
    {
        foreach (var row in s_worldItems)
        {
            // The name is set as plain display text. The game's items instead carry $item_ tokens
            // that Localization.Localize replaces.
            GameObject item = MakeItem(row.prefab, row.name, row.type, row.weight, row.color);
            item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = row.stack;
            AddModel(item, item.transform, new[] { row.color }, (Vector3.zero, new Vector3(0.2f, 0.12f, 0.2f)));
        }
        HitData.DamageModifiers chopOnly = Mods(Mod.Immune, Mod.Normal, Mod.Immune), pickOnly = Mods(Mod.Immune, Mod.Immune, Mod.Normal);

        foreach (var t in s_trees)
        {
            TreeLog half = Log(prefabs, t.log + "Half", t.logLength * 0.5f, t.logHealth * 0.5f, t.tier, chopOnly, Drops((t.wood, t.woodPerHalf, t.woodPerHalf)));
            TreeLog log = Log(prefabs, t.log, t.logLength, t.logHealth, t.tier, chopOnly, new DropTable());
            log.m_subLogPrefab = half.gameObject;
            Destructible stub = Box(WorldPrefab(prefabs, t.stub, "static_solid"), new Vector3(1f, 0.6f, 1f), s_bark).AddComponent<Destructible>();
            (stub.m_destructibleType, stub.m_health, stub.m_minToolTier, stub.m_damages) = (DestructibleType.Tree, 40f, t.tier, chopOnly);
            stub.m_dropWhenDestroyed = Drops((t.wood, 1, 2));
            GameObject tree = WorldPrefab(prefabs, t.name, "static_solid");
            tree.AddComponent<BoxCollider>().size = new Vector3(1f, t.height, 1f);
            tree.GetComponent<BoxCollider>().center = new Vector3(0f, t.height * 0.5f, 0f);
            AddModel(tree, tree.transform, new[] { s_bark, s_leaf }, (new Vector3(0f, t.height * 0.5f, 0f), new Vector3(0.8f, t.height, 0.8f)),
                (new Vector3(0f, t.height * 0.75f, 0f), new Vector3(4f, t.height * 0.5f, 4f)));
            TreeBase tb = tree.AddComponent<TreeBase>();
            (tb.m_health, tb.m_minToolTier, tb.m_damageModifiers, tb.m_stubPrefab, tb.m_logPrefab) = (t.health, t.tier, chopOnly, stub.gameObject, log.gameObject);
        }

        foreach (var d in s_destructibles)
        {
            bool tree = d.type == DestructibleType.Tree;
            Destructible des = Box(WorldPrefab(prefabs, d.name, tree ? "Default" : "static_solid"), d.size, tree ? s_leaf : s_rock).AddComponent<Destructible>();
            (des.m_destructibleType, des.m_health, des.m_damages) = (d.type, d.health, tree ? default : pickOnly);
            des.m_dropWhenDestroyed = d.drop != null ? Drops((d.drop, d.min, d.max)) : new DropTable();
        }

        foreach (var p in s_pickables)
        {
            GameObject go = Box(WorldPrefab(prefabs, p.name, "Default"), p.size, s_leaf);
            Pickable pick = go.AddComponent<Pickable>();
            (pick.m_itemPrefab, pick.m_amount, pick.m_respawnTimeMinutes) = (Find(p.item), p.amount, p.respawn);
            // Berry bushes show their berries while ripe.
            if (p.respawn > 0f) pick.m_hideWhenPicked = Part(go, "berries", new Vector3(0f, p.size.y, 0f), Vector3.one * 0.3f, new Color(0.8f, 0.1f, 0.3f), false);
        }

        GameObject mushroom = Box(WorldPrefab(prefabs, "Pickable_Mushroom", "item"), new Vector3(0.3f, 0.3f, 0.3f), new Color(0.85f, 0.2f, 0.15f));
        mushroom.AddComponent<PickableItem>().m_itemPrefab = Find("Mushroom").GetComponent<ItemDrop>();

        foreach (var p in s_plants)
        {
            Plant plant = Box(WorldPrefab(prefabs, p.name, "Default"), new Vector3(0.4f, 0.6f, 0.4f), s_leaf).AddComponent<Plant>();
            (plant.m_grownPrefabs, plant.m_growTime) = (new[] { Find(p.grown) }, p.growTime);
            // A sapling breaks like vegetation (Tree type).
            plant.gameObject.AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
        }

        // Five areas: four on the ground and one resting on them, so it falls when they are all gone.
        foreach (var r in s_rocks5)
        {
            GameObject go = WorldPrefab(prefabs, r.name, "static_solid");
            Color color = r.ore == "Stone" ? s_rock : new Color(0.6f, 0.45f, 0.35f);
            // Five cube areas stand in for the game's rock meshes, which split into many more
            // irregular pieces. Tests that count hits or drops per area therefore see far fewer
            // areas than in the game.
            for (int i = 0; i < 5; i++)
                Part(go, "area" + i, i < 4 ? new Vector3(i % 2 == 0 ? -0.6f : 0.6f, 0.6f, i < 2 ? -0.6f : 0.6f) : new Vector3(0f, 1.8f, 0f), Vector3.one * 1.2f, color, true);
            MineRock5 rock = go.AddComponent<MineRock5>();
            (rock.m_health, rock.m_minToolTier, rock.m_damageModifiers) = (r.health, r.tier, pickOnly);
            rock.m_dropItems = r.ore == "Stone" ? Drops(("Stone", 2, 3)) : Drops((r.ore, 1, 2), ("Stone", 0, 1));
            rock.m_destroyedEffect = Effect("vfx_rock_destroyed");
        }

        // An ore rock shown whole until hit, then as four areas.
        {
            GameObject go = WorldPrefab(prefabs, "MineRock_Copper", "static_solid");
            MineRock rock = go.AddComponent<MineRock>();
            rock.m_baseModel = Part(go, "base", new Vector3(0f, 1f, 0f), new Vector3(2.4f, 2f, 2.4f), s_rock, false);
            rock.m_areaRoot = new GameObject("areas");
            rock.m_areaRoot.transform.SetParent(go.transform, false);
            rock.m_areaRoot.layer = go.layer;
            for (int i = 0; i < 4; i++)
                Part(rock.m_areaRoot, "area" + i, new Vector3(i % 2 == 0 ? -0.6f : 0.6f, 1f, i < 2 ? -0.6f : 0.6f), new Vector3(1.2f, 2f, 1.2f), s_rock, true)
                    .GetComponent<MeshRenderer>().enabled = false;
            (rock.m_health, rock.m_minToolTier, rock.m_damageModifiers) = (60f, 0, pickOnly);
            rock.m_dropItems = Drops(("CopperOre", 1, 2), ("Stone", 0, 1));
            rock.m_destroyedEffect = Effect("vfx_rock_destroyed");
        }

        Smelter smelter = Station(prefabs, "smelter", new Vector3(2f, 3f, 2f), 10, 20, 2, 30f, ("CopperOre", "Copper"), ("TinOre", "Tin"));
        smelter.m_fuelItem = Find("Coal").GetComponent<ItemDrop>();
        Station(prefabs, "charcoal_kiln", new Vector3(2f, 2.5f, 2f), 25, 0, 0, 15f, ("Wood", "Coal"));

        Fermenter fermenter = Box(WorldPrefab(prefabs, "fermenter", "piece"), new Vector3(1.5f, 1.2f, 1.5f), s_plank).AddComponent<Fermenter>();
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBaseTasty"), m_to = Item("MeadTasty"), m_producedItems = 6 });

        Container chest = Box(WorldPrefab(prefabs, "piece_chest", "piece"), new Vector3(1.2f, 0.8f, 0.8f), s_plank).AddComponent<Container>();
        (chest.m_width, chest.m_height) = (5, 2);
        ArmorStand stand = Box(WorldPrefab(prefabs, "ArmorStand", "piece"), new Vector3(0.8f, 2f, 0.6f), s_plank).AddComponent<ArmorStand>();
        for (int i = 0; i < 6; i++) stand.m_slots.Add(new ArmorStand.ArmorStandSlot());
        Box(WorldPrefab(prefabs, "itemstand", "piece"), new Vector3(0.6f, 0.6f, 0.2f), s_plank).AddComponent<ItemStand>();

        CraftingStation workbench = Find("piece_workbench").GetComponent<CraftingStation>();
        Wall(prefabs, "wood_wall", new Vector3(2f, 2f, 0.2f), s_plank, 200f, workbench);
        Wall(prefabs, "stone_wall", new Vector3(2f, 2f, 1f), s_rock, 1500f, null);

        GameObject bed = Box(WorldPrefab(prefabs, "SeedBed", "piece"), new Vector3(1.5f, 0.4f, 1.5f), s_plank);
        Part(bed, "seed", new Vector3(0f, 0.45f, 0f), new Vector3(0.3f, 0.1f, 0.3f), s_bark, false).SetActive(false);
        Part(bed, "sprout", new Vector3(0f, 0.6f, 0f), new Vector3(0.3f, 0.4f, 0.3f), s_leaf, false).SetActive(false);
        bed.AddComponent<Germination>();

        Creature(prefabs, "Greyling", 40f, new Vector3(0.8f, 1.3f, 0.8f)).AddComponent<MonsterAI>();
        GameObject boar = Creature(prefabs, "Boar", 10f, new Vector3(0.8f, 0.8f, 1.4f));
        boar.AddComponent<AnimalAI>();
        boar.AddComponent<Tameable>();
    }

    // A dormant world prefab on its layer with its ZNetView first, so the ZDO exists when the rest wakes.
    private static GameObject WorldPrefab(List<GameObject> prefabs, string name, string layer)
    {
        GameObject go = NewPrefab(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>();
        prefabs.Add(go);
        return go;
    }

    // A box collider and model of `size` standing on the pivot.
    private static GameObject Box(GameObject go, Vector3 size, Color color)
    {
        BoxCollider col = go.AddComponent<BoxCollider>();
        (col.size, col.center) = (size, new Vector3(0f, size.y * 0.5f, 0f));
        AddModel(go, go.transform, new[] { color }, (col.center, size));
        return go;
    }

    // A child box (model, optionally a collider) centred at `pos`.
    private static GameObject Part(GameObject parent, string name, Vector3 pos, Vector3 size, Color color, bool collider)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = pos;
        go.layer = parent.layer;
        if (collider) go.AddComponent<BoxCollider>().size = size;
        AddModel(parent, go.transform, new[] { color }, (Vector3.zero, size));
        return go;
    }

    private static ItemDrop Item(string name) => Find(name)?.GetComponent<ItemDrop>();

    private static EffectList Effect(string prefab) =>
        new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find(prefab) } } };

    // Each row drops once, a stack of min..max.
    private static DropTable Drops(params (string item, int min, int max)[] rows)
    {
        var table = new DropTable { m_oneOfEach = true };
        foreach (var (item, min, max) in rows)
            if (Find(item) != null) table.m_drops.Add(new DropTable.DropData { m_item = Find(item), m_stackMin = min, m_stackMax = max, m_weight = 1f });
        table.m_dropMin = table.m_dropMax = table.m_drops.Count;
        return table;
    }

    private static TreeLog Log(List<GameObject> prefabs, string name, float length, float health, int tier, HitData.DamageModifiers mods, DropTable drops)
    {
        TreeLog log = Box(WorldPrefab(prefabs, name, "Default"), new Vector3(0.7f, 0.7f, length), s_bark).AddComponent<TreeLog>();
        (log.m_health, log.m_minToolTier, log.m_damages, log.m_dropWhenDestroyed) = (health, tier, mods, drops);
        return log;
    }

    private static Smelter Station(List<GameObject> prefabs, string name, Vector3 size, int maxOre, int maxFuel, int fuelPer, float sec,
        params (string from, string to)[] conversions)
    {
        GameObject go = Box(WorldPrefab(prefabs, name, "piece"), size, s_rock);
        Smelter s = go.AddComponent<Smelter>();
        (s.m_maxOre, s.m_maxFuel, s.m_fuelPerProduct, s.m_secPerProduct) = (maxOre, maxFuel, fuelPer, sec);
        foreach (var (from, to) in conversions) s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(from), m_to = Item(to) });
        GameObject output = new GameObject("output");
        output.transform.SetParent(go.transform, false);
        output.transform.localPosition = new Vector3(0f, 0.3f, size.z * 0.5f + 0.5f);
        s.m_outputPoint = output.transform;
        return s;
    }

    private static void Wall(List<GameObject> prefabs, string name, Vector3 size, Color color, float health, CraftingStation station)
    {
        GameObject go = Box(WorldPrefab(prefabs, name, "piece"), size, color);
        go.AddComponent<Piece>().m_craftingStation = station;
        go.AddComponent<WearNTear>().m_health = health;
    }

    private static GameObject Creature(List<GameObject> prefabs, string name, float health, Vector3 size)
    {
        GameObject go = Box(WorldPrefab(prefabs, name, "character"), size, s_fur);
        Character c = go.AddComponent<Character>();
        (c.m_health, c.m_eyeHeight) = (health, size.y * 0.8f);
        return go;
    }
}
