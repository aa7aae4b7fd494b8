/*
 * These tests check that ZNetScene's Awake builds the wand prefab once from Club while leaving
 * Club unchanged. They also check that the wand's recipe reaches the ObjectDB and its copies, that
 * only the local player learns it, and that the tooltip applies only to the wand. The last test
 * checks how a left click tells the wand from a club. Snapshot captures Club's name, item name,
 * mesh vertices, material colors and scale, so values from before and after building can be
 * compared. EmptyDb yields an ObjectDB whose Awake ran with m_startEmpty set, standing in for a
 * database that waits for CopyOtherDB.
 */
using System.Linq;
using Example;
using RunescapeMagicValheim;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    // Jobs 2-5: the wand prefab, its recipe, learning it on spawn and its tooltip.
    public class WandItemTests
    {
        const string WandName = "Волшебная палочка";
        const string RecipeName = "Recipe_RunescapeMagicWand";

        /// <summary>
        /// Passing true to GetComponentInChildren also finds the renderer on inactive children. The
        /// vertices come from the shared mesh, so edits to the asset itself would show here.
        /// </summary>
        static (string name, string item, Vector3[] vertices, Color[] colors, Vector3 scale) Snapshot(GameObject club)
        {
            MeshRenderer mr = club.GetComponentInChildren<MeshRenderer>(true);
            return (club.name, club.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, mr.GetComponent<MeshFilter>().sharedMesh.vertices,
                mr.sharedMaterials.Select(m => m.color).ToArray(), mr.transform.localScale);
        }

        // An ObjectDB that wakes empty, as the game's does before its content is copied in.
        static ObjectDB EmptyDb()
        {
            // The object is inactive while the component is added, so Unity delays Awake until
            // activation. By then m_startEmpty is already true when Awake runs.
            GameObject go = new GameObject("ObjectDB");
            go.SetActive(false);
            ObjectDB db = go.AddComponent<ObjectDB>();
            db.m_startEmpty = true;
            go.SetActive(true);
            return db;
        }

        [Fact]
        public void SceneAwakeBuildsTheWandOnceFromAnUnchangedClubInEveryWorld()
        {
            // A world before this one leaves its (now destroyed) prefabs in the static caches.
            using (new GameWorld()) { }
            // This snapshot is taken after the throwaway world above, from VanillaContent's Club,
            // as the baseline the rebuilt scene is compared against.
            var fresh = Snapshot(VanillaContent.Find("Club"));
            using (var world = new GameWorld())
            {
                ZNetScene scene = ZNetScene.instance;
                // Awake is private, so it is invoked through reflection as a second run on the
                // same scene. The following asserts show this still leaves exactly one wand in
                // m_prefabs.
                typeof(ZNetScene).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(scene, null);
                GameObject wand = scene.GetPrefab(RunescapeMagicPlugin.WandPrefabName);
                Assert.NotNull(wand);
                Assert.Single(scene.m_prefabs, p => p.name == RunescapeMagicPlugin.WandPrefabName);
                // The wand's parent holds only the wand and is inactive.
                Assert.Equal(1, wand.transform.parent.childCount);
                Assert.False(wand.transform.parent.gameObject.activeSelf);

                var s = wand.GetComponent<ItemDrop>().m_itemData.m_shared;
                // The tuple pins item type, name, weight 0.5, no durability, and a total of zero
                // for all damage including chop and pickaxe. It also pins zero block power, zero
                // timed block bonus and zero attack stamina.
                Assert.Equal((ItemType.OneHandedWeapon, WandName, 0.5f, false, 0f, 0f, 0f, 0f),
                    (s.m_itemType, s.m_name, s.m_weight, s.m_useDurability, s.m_damages.GetTotalDamage() + s.m_damages.m_chop + s.m_damages.m_pickaxe,
                     s.m_blockPower, s.m_timedBlockBonus, s.m_attack.m_attackStamina));
                Sprite custom = SpellRadialMenu.GetCustomSprite("magic_wand.png");
                // When the custom sprite is null, the expected icon is the Torch's first icon.
                Assert.Same(custom ?? scene.GetPrefab("Torch").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], s.m_icons[0]);

                // The wand's mesh is Club's mirrored along its long axis (Z) and across X, tinted and rescaled.
                GameObject club = scene.GetPrefab("Club");
                var now = Snapshot(club);
                Assert.Equal((fresh.name, fresh.item, fresh.scale), (now.name, now.item, now.scale));
                Assert.Equal(fresh.vertices, now.vertices);
                Assert.Equal(fresh.colors, now.colors);
                var (_, _, wandVertices, wandColors, wandScale) = Snapshot(wand);
                Vector3[] cv = fresh.vertices;
                // Each sum is min + max, so sum − v reflects a coordinate about the middle of its
                // range. For example, with x from −0.1 to 0.3 the sum is 0.2, and x = 0.3 maps to
                // −0.1. Vertex order is kept, so the comparison is element by element.
                float sumX = cv.Min(v => v.x) + cv.Max(v => v.x), sumZ = cv.Min(v => v.z) + cv.Max(v => v.z);
                Assert.Equal(cv.Select(v => new Vector3(sumX - v.x, v.y, sumZ - v.z)), wandVertices);
                Assert.All(wandColors, c => Assert.Equal(new Color(0.24f, 0.18f, 0.32f), c));
                Assert.Equal(new Vector3(0.4f, 0.4f, 0.5f), wandScale);

                // The orb under the wand's attach point carries a light and a colored material but
                // no collider.
                Transform orb = wand.transform.Find("attach").Find("MagicCoreOrb");
                Assert.Null(orb.GetComponent<Collider>());
                Assert.NotNull(orb.GetComponent<Light>());
                Assert.Equal(new Color(0.2f, 1f, 0.85f), orb.GetComponent<MeshRenderer>().sharedMaterial.color);

                // The stump index points at this world's trees, not at the last world's.
                Assert.Same(scene.GetPrefab("Pinetree_01"), SpellMechanics.ResolveTreePrefabForStub("Pinetree_01_Stub", scene));
            }
        }

        [Fact]
        public void RecipeIsAddedOnceAtTheWorkbenchAndAnEmptyDbWaitsForItsCopy()
        {
            using (var world = new GameWorld())
            {
                ObjectDB db = ObjectDB.instance;
                GameObject wand = ZNetScene.instance.GetPrefab(RunescapeMagicPlugin.WandPrefabName);
                CraftingStation workbench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();

                // The empty database's lists really are empty before the copy, so everything
                // asserted afterwards arrived through CopyOtherDB.
                ObjectDB copy = EmptyDb();
                Assert.Empty(copy.m_items);
                Assert.Empty(copy.m_recipes);
                copy.CopyOtherDB(db);
                foreach (ObjectDB d in new[] { db, copy })
                {
                    Assert.Single(d.m_items, i => i == wand);
                    Assert.Same(wand, d.GetItemPrefab(RunescapeMagicPlugin.WandPrefabName));
                    Recipe recipe = Assert.Single(d.m_recipes, r => r.name == RecipeName);
                    Assert.Same(wand.GetComponent<ItemDrop>(), recipe.m_item);
                    Assert.Same(workbench, recipe.m_craftingStation);
                    // The resources are compared as (item name, amount) pairs in order: 10 Wood, 4
                    // Resin, 1 GreydwarfEye.
                    Assert.Equal(new[] { ("Wood", 10), ("Resin", 4), ("GreydwarfEye", 1) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
                }

                // No recipe to borrow the workbench from: the hammer's piece table gives it; a missing
                // resource is left out.
                ObjectDB source = EmptyDb();
                // The source database holds only items, with GreydwarfEye and the wand removed,
                // and no recipes.
                source.m_items = db.m_items.Where(i => i.name != "GreydwarfEye" && i != wand).ToList();
                ObjectDB bare = EmptyDb();
                bare.CopyOtherDB(source);
                // Even without the wand in the source, the copy ends up with exactly one recipe,
                // the wand's. It is still tied to the workbench, with only the two resources that
                // exist.
                Recipe own = Assert.Single(bare.m_recipes);
                Assert.Equal(RecipeName, own.name);
                Assert.Same(workbench, own.m_craftingStation);
                Assert.Equal(new[] { ("Wood", 10), ("Resin", 4) }, own.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            }
        }

        [Fact]
        public void OnlyTheLocalPlayerLearnsTheRecipeOnSpawn()
        {
            using (var world = new GameWorld())
            {
                // The world's own player knows the recipe. A player spawned afterwards does not.
                Assert.True(world.Player.IsRecipeKnown(WandName));
                Player other = GameHost.SpawnPlayer("Гость", new Vector3(3f, 0f, 0f));
                Assert.False(other.IsRecipeKnown(WandName));
            }
        }

        [Fact]
        public void BothTooltipsShowTheWandsTextOnlyForTheWand()
        {
            using (var world = new GameWorld())
            {
                ItemDrop.ItemData wand = GameHost.Give(world.Player, RunescapeMagicPlugin.WandPrefabName);
                ItemDrop.ItemData club = GameHost.Give(world.Player, "Club");
                // The weight is formatted with the current culture, so the expected text matches
                // whatever decimal separator the test machine uses.
                string expected = $"<color=#ffd700>Бытовая магия</color>\n\n<color=#ffffff>ПКМ</color> — выбор заклинания\n<color=#ffffff>ЛКМ</color> — сотворение магии\n\nВес: {0.5f:0.0}";
                Assert.Equal(expected, wand.GetTooltip());
                // The static GetTooltip overload gives the same text as the instance method.
                Assert.Equal(expected, ItemDrop.ItemData.GetTooltip(wand, 1, false, 0f));
                string clubTip = club.GetTooltip();
                Assert.StartsWith("Дубина\n", clubTip);
                // The club's tooltip is its own, and both overloads agree on it.
                Assert.Equal(clubTip, ItemDrop.ItemData.GetTooltip(club, club.m_quality, false, 0f));
            }
        }

        [Fact]
        public void TheWandInHandIsKnownByPrefabNameAndByItemName()
        {
            using (var world = new GameWorld())
            {
                Player player = world.Player;
                GameObject prefab = ZNetScene.instance.GetPrefab(RunescapeMagicPlugin.WandPrefabName);
                // Another display name (a translation) but the wand's prefab; the wand's name but no prefab.
                ItemDrop.ItemData byPrefab = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                // This item keeps the wand's drop prefab but gets a fresh SharedData with another
                // name.
                byPrefab.m_shared = new ItemDrop.ItemData.SharedData { m_name = "Magic wand", m_itemType = ItemType.OneHandedWeapon };
                byPrefab.m_dropPrefab = prefab;
                ItemDrop.ItemData byName = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                // This item keeps the wand's shared name but has no drop prefab.
                byName.m_dropPrefab = null;
                var triggers = player.m_zanim.m_triggers;
                foreach (ItemDrop.ItemData item in new[] { byPrefab, byName })
                {
                    Assert.True(player.GetInventory().AddItem(item) && player.EquipItem(item));
                    // Triggers are cleared before each click, so only this click's animation
                    // triggers are counted.
                    triggers.Clear();
                    GameHost.Click(0);
                    Engine.Run(1f);
                    // Both variants are treated as the wand. The click fires only the swing_club
                    // trigger, and no regular attack remains after Engine.Run(1f).
                    Assert.Equal(new[] { "swing_club" }, triggers);
                    Assert.Null(player.m_currentAttack);
                }

                ItemDrop.ItemData club = GameHost.Give(player, "Club");
                player.EquipItem(club);
                triggers.Clear();
                GameHost.Click(0);
                Assert.Empty(triggers);
                // A real club starts its own attack and fires no trigger at click time.
                Assert.Same(club.m_shared.m_attack, player.m_currentAttack);
            }
        }
    }
}
