/*
 * Runs the farming spells through a simulated world. Each test builds a world with a set Farming
 * level and the wand in hand, and spawns crops, bushes, stumps, seed beds or lying items at fixed
 * ground points. It then aims at one target, casts in a chosen mode and reads back the player's
 * messages, Farming experience, inventory counts, the drops still lying nearby and the state of
 * each target. The helpers share only the world and the static ItemDrop list. A SetSkill call
 * partway through a test only affects the casts that follow it.
 */
using System.Linq;
using System.Reflection;
using Example;
using RunescapeMagicValheim;
using SeedBed.Functions;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Area Harvest, Instant Grow and the SeedBed integration, each cast a left click with the wand.
    public class FarmingSpellTests
    {
        /// <summary>
        /// Every test starts here, so the level passed is the one the first cast sees; later steps
        /// raise or lower it with SetSkill.
        /// </summary>
        private static GameWorld Farm(float farming)
        {
            var world = new GameWorld();
            world.SetSkill(Skills.SkillType.Farming, farming);
            GameHost.HoldWand(world.Player);
            return world;
        }

        /// <summary>
        /// Everything is placed on the y = 0 plane, so x and z alone fix a target and the distances
        /// in the asserts are plain ground distances.
        /// </summary>
        private static GameObject At(string prefab, float x, float z) => GameHost.Spawn(prefab, new Vector3(x, 0f, z));

        // Aims at an object and casts, checking the spell spent what the menu shows (or nothing).
        private static void Cast(GameWorld w, GameObject target, SpellType spell, int mode, bool charged = true)
        {
            // Aims at the collider's bounds centre rather than the pivot, so the ray meets the
            // object's own collider; a target without a Collider can't be aimed at this way.
            GameHost.AimAt(w.Player, target.GetComponent<Collider>().bounds.center);
            w.CastCharged(spell, mode, charged);
        }

        /// <summary>
        /// A destroyed Unity object compares equal to null, so this reports the objects a spell
        /// removed.
        /// </summary>
        private static bool Gone(GameObject go) => go == null;
        /// <summary>
        /// Needs a Pickable component, so it is only used on bushes and Pickable_ prefabs.
        /// </summary>
        private static bool Ripe(GameObject go) => go.GetComponent<Pickable>().CanBePicked();
        /// <summary>
        /// Reads the raw Farming accumulator rather than the level, so the asserts can check exact
        /// gains such as 2 after the first harvest below.
        /// </summary>
        private static float Xp(GameWorld w) => w.Player.GetSkills().GetSkill(Skills.SkillType.Farming).m_accumulator;
        private static int Count(GameWorld w, string prefab) => w.Player.GetInventory().CountItems(prefab);
        /// <summary>
        /// Sums stack sizes rather than counting objects, over live drops whose name starts with
        /// the prefix and that lie within the radius of the point.
        /// </summary>
        private static int Lying(string prefab, Vector3 near, float radius) =>
            ItemDrop.s_instances.Where(d => d != null && d.name.StartsWith(prefab) && Vector3.Distance(d.transform.position, near) <= radius)
                .Sum(d => d.m_itemData.m_stack);

        /// <summary>
        /// A freshly spawned bush set to picked: harvest skips it, and Instant Grow can ripen it
        /// again.
        /// </summary>
        private static GameObject Picked(string prefab, float x, float z)
        {
            GameObject bush = At(prefab, x, z);
            bush.GetComponent<Pickable>().SetPicked(true);
            return bush;
        }

        /// <summary>
        /// Sows carrot seeds through the bed's own add-item RPC. With ready set, the ZDO start time
        /// becomes 1, and the later asserts show such a bed reports Ready while an untouched one
        /// stays Germinating.
        /// </summary>
        private static Germination Bed(float x, float z, bool ready)
        {
            Germination bed = At("SeedBed", x, z).GetComponent<Germination>();
            bed.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", "CarrotSeeds");
            if (ready) bed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_startTime, 1L);
            return bed;
        }

        /// <summary>
        /// The flag the plugin keeps on the bed's ZDO after Instant Grow; tapping or reseeding the
        /// bed clears it.
        /// </summary>
        private static bool Grown(Germination bed) => bed.GetComponent<ZNetView>().GetZDO().GetBool("RSM_InstantGrown");

        /// <summary>
        /// Reads the bed's private duration by reflection, to confirm it returns to the configured
        /// value after a tap or reseed.
        /// </summary>
        private static float Duration(Germination bed) =>
            (float)typeof(Germination).GetField("m_germinationDuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bed);

        /// <summary>
        /// Finds the object that replaced a grown target: colliders in a small sphere just above
        /// the point, mapped to their root, keeping a clone whose name starts with prefix plus "("
        /// and that stands within 0.1 of the point. It returns null when none matches, so a
        /// following GetComponent call throws.
        /// </summary>
        private static GameObject Near(string prefab, Vector3 pos) =>
            Physics.OverlapSphere(pos + Vector3.up * 0.2f, 0.1f).Select(c => c.transform.root.gameObject)
                .FirstOrDefault(go => go.name.StartsWith(prefab + "(") && Vector3.Distance(go.transform.position, pos) < 0.1f);

        [Fact]
        public void HarvestPicksRipeThingsAndSweepsDropsFromFarming50()
        {
            // Level 49 is one below the level at which harvested drops are swept into the
            // inventory.
            using (var w = Farm(49))
            {
                // Three ripe things are spread round the aimed bush, a picked bush stands 2 behind
                // it and a carrot sits 19 beyond, outside the radius.
                GameObject bush = At("RaspberryBush", 0f, 6f), carrot = At("Pickable_Carrot", 1.5f, 6f), mushroom = At("Pickable_Mushroom", -1.5f, 6f);
                GameObject picked = Picked("BlueberryBush", 0f, 8f), far = At("Pickable_Carrot", 0f, 25f);
                // The ready bed is the fourth thing the count below includes, after the bush, the
                // carrot and the mushroom.
                Bed(-2f, 7f, ready: true);
                Cast(w, bush, SpellType.AreaHarvest, 0);

                Assert.Contains(w.Player.m_messages, m => m.text == "Собрано растений/ресурсов: 4");
                Assert.Equal(2f, Xp(w), 3);
                Assert.False(Ripe(bush));
                Assert.True(Gone(carrot) && Gone(mushroom) && !Gone(far) && Ripe(far));
                // Unlike the other crops, the picked mushroom is already held at level 49.
                Assert.Equal(1, Count(w, "Mushroom"));
                // Below 50 the drops stay where they fell.
                Assert.Equal(0, Count(w, "Raspberries") + Count(w, "Carrot") + Count(w, "CarrotSeeds"));
                Assert.Equal(1, Lying("Raspberries", bush.transform.position, 2f));

                // At 50 the drops within radius + 3 go into the inventory, the earlier ones too.
                w.SetSkill(Skills.SkillType.Farming, 50);
                // A new carrot at the old spot gives the second cast something to pick, since the
                // raspberry bush is still picked.
                At("Pickable_Carrot", 1.5f, 6f);
                Cast(w, bush, SpellType.AreaHarvest, 0);
                Assert.Equal(1, Count(w, "Raspberries"));
                // One carrot was left lying by the first cast and one comes from this cast.
                Assert.Equal(2, Count(w, "Carrot"));
                // Both are the seeds the bed dropped on the first cast; a tapped bed drops two, as
                // the last test also shows.
                Assert.Equal(2, Count(w, "CarrotSeeds"));
                Assert.Equal(0, Lying("", bush.transform.position, 13f));

                // Nothing ripe left (the picked bush doesn't count): a message and nothing spent.
                Cast(w, picked, SpellType.AreaHarvest, 0, charged: false);
                Assert.Equal("В радиусе нет спелых растений для сбора!", w.LastMessage);

                // A mushroom that a full inventory can't take is no harvest either.
                GameHost.Give(w.Player, "Mushroom", 49);
                for (int i = 0; i < 40; i++) GameHost.Give(w.Player, "AxeStone");
                GameObject kept = At("Pickable_Mushroom", 0f, 7f);
                Cast(w, picked, SpellType.AreaHarvest, 0, charged: false);
                Assert.Equal("В радиусе нет спелых растений для сбора!", w.LastMessage);
                // The mushroom stays in the world, because a pick that can't be stored isn't
                // carried out.
                Assert.False(Gone(kept));
            }
        }

        [Fact]
        public void PickupModeTakesOnlyItemsOnTheGround()
        {
            // Level 50 is used here, yet mode 1 still leaves ripe plants alone.
            using (var w = Farm(50))
            {
                GameObject carrot = At("Pickable_Carrot", 0f, 6f), bush = At("RaspberryBush", 2f, 6f);
                // Two items lie beside the aim point; the raspberries 11 away at z = 17 lie
                // outside the radius and stay.
                At("Raspberries", 1f, 6f);
                At("Mushroom", -1f, 7f);
                At("Raspberries", 0f, 17f);
                Cast(w, carrot, SpellType.AreaHarvest, 1);

                // The count of 2 is the two lying items only; the ripe carrot and bush beside them
                // are untouched.
                Assert.Contains(w.Player.m_messages, m => m.text == "Собрано растений/ресурсов: 2");
                Assert.Equal(1, Count(w, "Raspberries"));
                Assert.Equal(1, Count(w, "Mushroom"));
                Assert.True(Ripe(carrot) && Ripe(bush));
                Assert.Equal(1, Lying("Raspberries", new Vector3(0f, 0f, 17f), 1f));

                // With the nearby ground cleared, the same cast finds nothing to pick up and isn't
                // charged.
                Cast(w, carrot, SpellType.AreaHarvest, 1, charged: false);
                Assert.Equal("В радиусе нет лежащих предметов для подбора!", w.LastMessage);
            }
        }

        [Fact]
        public void AimedHarvestTakesOnlyTheKindUnderTheHit()
        {
            // Level 20 is below 50, so mode 2 works without the level-50 sweep.
            using (var w = Farm(20))
            {
                GameObject a = At("RaspberryBush", 0f, 6f), b = At("RaspberryBush", 3f, 6f), blue = At("BlueberryBush", -2f, 6f);
                GameObject carrot = At("Pickable_Carrot", 1.5f, 7f), mushroom = At("Pickable_Mushroom", -1f, 7.5f);
                Germination bed = Bed(5f, 6f, ready: true);
                // Aimed at a raspberry bush, only the two raspberry bushes count; the blueberry
                // bush, carrot, mushroom and ready bed are other kinds and stay.
                Cast(w, a, SpellType.AreaHarvest, 2);

                Assert.Contains(w.Player.m_messages, m => m.text == "Собрано растений/ресурсов: 2");
                Assert.False(Ripe(a) || Ripe(b));
                Assert.True(Ripe(blue) && Ripe(carrot) && !Gone(mushroom));
                Assert.Equal(Germination.Status.Ready, bed.GetStatus());

                // A ready bed under the hit is harvested like a crop.
                Cast(w, bed.gameObject, SpellType.AreaHarvest, 2);
                Assert.Equal(Germination.Status.Empty, bed.GetStatus());
                Assert.True(Ripe(blue) && Ripe(carrot));

                // A rock under the hit: nothing of its kind to harvest.
                GameObject rock = At("rock1", 0f, 3.5f);
                Cast(w, rock, SpellType.AreaHarvest, 2, charged: false);
                Assert.Equal("В радиусе нет спелых растений для сбора!", w.LastMessage);
            }
        }

        [Fact]
        public void AimedHarvestSweepsOnlyItsKindAndPicksUpAimedLyingItems()
        {
            // Level 50 is used here, yet the aimed mode still sweeps only the aimed kind.
            using (var w = Farm(50))
            {
                GameObject carrot = At("Pickable_Carrot", 0f, 6f);
                At("Pickable_Carrot", 2f, 6f);
                At("Stone", 1f, 5f);
                // Both carrots are of the aimed kind; the Stone lying between them is another
                // kind, so it stays on the ground, unlike in the standard mode's sweep.
                Cast(w, carrot, SpellType.AreaHarvest, 2);
                Assert.Equal(2, Count(w, "Carrot"));
                Assert.Equal(0, Count(w, "Stone"));

                // Aimed at a lying item, at any level: the stacks of that item within the radius go into the inventory.
                w.SetSkill(Skills.SkillType.Farming, 0);
                GameObject wood = At("Wood", -1f, 6f);
                At("Wood", -2f, 7f);
                At("Wood", 1f, 16f);
                // Aimed at a lying item, the mode takes the Wood stacks at -1,6 and -2,7, while
                // the third, about 10.2 from the aim point at 1,16, lies outside the radius.
                Cast(w, wood, SpellType.AreaHarvest, 2);
                Assert.Contains(w.Player.m_messages, m => m.text == "Собрано растений/ресурсов: 2");
                Assert.Equal(2, Count(w, "Wood"));
                // The stone from the first cast is still lying, so the pickup took only the aimed
                // kind.
                Assert.Equal(1, Lying("Stone", new Vector3(1f, 0f, 5f), 1f));
                Assert.Equal(1, Lying("Wood", new Vector3(1f, 0f, 16f), 1f));
            }
        }

        [Fact]
        public void GrowMaturesPlantsBushesStumpsAndBeds()
        {
            using (var w = Farm(50))
            {
                // The five targets are a sapling, a picked bush, a beech stump, a pine stump and a
                // germinating bed, which matches the count of 5 below.
                GameObject sapling = At("sapling_carrot", 0f, 6f), bush = Picked("RaspberryBush", 2f, 6f);
                GameObject beech = At("Beech_Stub", -2f, 6f), pine = At("Pinetree_01_Stub", 0f, 9f);
                Germination bed = Bed(-2f, 9f, ready: false);
                Assert.Equal(Germination.Status.Germinating, bed.GetStatus());
                Cast(w, sapling, SpellType.InstantGrow, 0);

                Assert.Contains(w.Player.m_messages, m => m.text == "Выращено культур/растений: 5");
                Assert.Equal(5f, Xp(w), 3);
                Assert.True(Gone(sapling) && Gone(beech) && Gone(pine));
                // The sapling is replaced by a ripe carrot pickable on its own spot.
                Assert.True(Ripe(Near("Pickable_Carrot", new Vector3(0f, 0f, 6f))));
                Assert.True(Ripe(bush));
                // The stump's own tree stands where it was (the pine only through the stub index).
                Assert.NotNull(Near("Beech1", new Vector3(-2f, 0f, 6f)).GetComponent<TreeBase>());
                Assert.NotNull(Near("Pinetree_01", new Vector3(0f, 0f, 9f)).GetComponent<TreeBase>());
                Assert.Equal(Germination.Status.Ready, bed.GetStatus());

                // Everything grown: a message and nothing spent.
                Cast(w, bush, SpellType.InstantGrow, 0, charged: false);
                Assert.Equal("В радиусе действия нет растущих культур, пней или рассадниц!", w.LastMessage);
            }
        }

        [Fact]
        public void GrowNeedsFarming25AndTheLevelOfEachPlant()
        {
            // Level 24 is one below the spell's minimum of 25.
            using (var w = Farm(24))
            {
                GameObject carrot = At("sapling_carrot", 0f, 5f), beech = At("Beech_Sapling", 1.5f, 5f);
                GameObject barley = At("sapling_barley", -1.5f, 5f), vine = At("VineAsh_sapling", 0f, 6.5f), oak = At("Oak_Sapling", 1.5f, 6.5f);
                // The cast is refused with the level message and no charge, and nothing grows.
                Cast(w, carrot, SpellType.InstantGrow, 0, charged: false);
                Assert.Equal("Требуется 25 ур. Земледелия (текущий: 24)", w.LastMessage);
                Assert.False(Gone(carrot));

                w.SetSkill(Skills.SkillType.Farming, 25);
                // At level 25 the carrot and beech saplings grow, while the barley, vine ash and
                // oak need higher levels.
                Cast(w, carrot, SpellType.InstantGrow, 0);
                // A sapling below its level is not taken for a stump of its tree either.
                Assert.True(Gone(carrot) && Gone(beech) && !Gone(barley) && !Gone(vine) && !Gone(oak));

                w.SetSkill(Skills.SkillType.Farming, 59);
                // Level 59 is enough for barley and oak but not for vine ash, which needs the 60
                // set next.
                Cast(w, barley, SpellType.InstantGrow, 0);
                Assert.True(Gone(barley) && Gone(oak) && !Gone(vine));

                w.SetSkill(Skills.SkillType.Farming, 60);
                Cast(w, vine, SpellType.InstantGrow, 0);
                Assert.True(Gone(vine));
            }
        }

        [Fact]
        public void CompactGrowHalvesRadiusAndCosts()
        {
            using (var w = Farm(50))
            {
                // The saplings stand 0, 4 and 7 from the aimed one; compact mode reaches 4 but not
                // 7, so its radius lies between the two.
                GameObject near = At("sapling_carrot", 0f, 6f), mid = At("sapling_carrot", 4f, 6f), outside = At("sapling_carrot", 7f, 6f);
                Cast(w, near, SpellType.InstantGrow, 1);
                Assert.True(Gone(near) && Gone(mid) && !Gone(outside));
            }
        }

        [Fact]
        public void AimedGrowTakesOnlyPlantsOfTheKindUnderTheHit()
        {
            using (var w = Farm(50))
            {
                GameObject a = At("sapling_carrot", 0f, 6f), b = At("sapling_carrot", 3f, 6f), beech = At("Beech_Sapling", -2f, 6f);
                GameObject bush = Picked("RaspberryBush", 2f, 8f), stub = At("Beech_Stub", -3f, 8f);
                Germination bed = Bed(0f, 9f, ready: false);
                // Aimed at a carrot sapling, only the two carrot saplings grow; the beech sapling,
                // the stump, the picked bush and the germinating bed are all other kinds.
                Cast(w, a, SpellType.InstantGrow, 2);

                Assert.Contains(w.Player.m_messages, m => m.text == "Выращено культур/растений: 2");
                Assert.True(Gone(a) && Gone(b) && !Gone(beech) && !Gone(stub));
                Assert.False(Ripe(bush));
                Assert.Equal(Germination.Status.Germinating, bed.GetStatus());

                // A stump under the hit is no plant: nothing of its kind grows.
                Cast(w, stub, SpellType.InstantGrow, 2, charged: false);
                Assert.Equal("В радиусе действия нет растущих культур, пней или рассадниц!", w.LastMessage);
                Assert.False(Gone(stub) || Gone(beech));
            }
        }

        [Fact]
        public void GrownBedStaysReadyUntilTappedOrSeeded()
        {
            using (var w = Farm(50))
            {
                // Sets SeedBed's private static duration setting to 5000 so that the value
                // restored after a tap or reseed can be recognised.
                var config = (BepInEx.Configuration.ConfigEntry<float>)typeof(SeedBed.Plugin)
                    .GetField("_germinationDuration", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                config.Value = 5000f;
                Germination bed = Bed(0f, 6f, ready: false);
                ZNetView nview = bed.GetComponent<ZNetView>();
                Cast(w, bed.gameObject, SpellType.InstantGrow, 0);

                Assert.True(Grown(bed));
                // While the grown flag is set, the patched GetGerminationTime returns this fixed
                // large value, and the bed still reads Ready after two seconds of running.
                Assert.Equal(99999999.0, bed.GetGerminationTime());
                Engine.Run(2f);
                Assert.Equal(Germination.Status.Ready, bed.GetStatus());
                Assert.True(bed.transform.Find("sprout").gameObject.activeSelf);

                // A tap gives the seeds and puts the bed back on the configured time.
                Assert.True(bed.Interact(w.Player, false, false));
                Assert.False(Grown(bed));
                Assert.Equal(5000f, Duration(bed));
                Assert.Equal(Germination.Status.Empty, bed.GetStatus());
                Assert.Equal(2, Lying("CarrotSeeds", bed.transform.position, 3f));

                // New seeds do the same for a bed grown again.
                nview.InvokeRPC("RPC_AddItem", "CarrotSeeds");
                Cast(w, bed.gameObject, SpellType.InstantGrow, 0);
                Assert.True(Grown(bed));
                // Seeding a grown bed clears the flag just as a tap does, and the bed germinates
                // on the configured time.
                nview.InvokeRPC("RPC_AddItem", "CarrotSeeds");
                Assert.False(Grown(bed));
                Assert.Equal(5000f, Duration(bed));
                Assert.Equal(Germination.Status.Germinating, bed.GetStatus());
            }
        }
    }
}
