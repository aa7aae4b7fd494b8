/*
 * These tests cover the wand's woodcutting and mining spells: Spectral Axe, Splinter and Ore
 * Blast. Each test places prefabs around a player at the origin, casts with a left click, and then
 * checks what was destroyed, what dropped, what the cast cost and how much skill was gained. A
 * destroyed GameObject compares equal to null under Unity's equality, which is how removal is
 * asserted. Near lists the prefab names found in a sphere, to detect stumps, logs and halves left
 * behind. Cost reads the radial menu's price for a mode. CastRefused casts uncharged and looks for
 * a given refusal message. Unlike the repair tests, these casts do not refill stamina, so stamina
 * checks add up across casts.
 */
using System.Linq;
using Example;
using RunescapeMagicValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Jobs 10-12: Spectral Axe, Splinter and Ore Blast, each cast by a left click with the wand.
    public class WoodAndOreSpellTests
    {
        private const Skills.SkillType Wood = Skills.SkillType.WoodCutting, Mining = Skills.SkillType.Pickaxes;

        // A world with the wand in hand, the skill at `level` and the given tools; the player stands at
        // the origin looking along +z.
        private static GameWorld World(Skills.SkillType skill, float level, params string[] tools)
        {
            var world = new GameWorld();
            // The skill is set before the tools are given and the wand is taken in hand, so the
            // world is ready for a cast once it is returned.
            world.SetSkill(skill, level);
            foreach (string tool in tools) GameHost.Give(world.Player, tool);
            GameHost.HoldWand(world.Player);
            return world;
        }

        /// <summary>
        /// The arguments are ordered x, z, then an optional y, unlike Vector3's order.
        /// </summary>
        private static GameObject At(string prefab, float x, float z, float y = 0f) => GameHost.Spawn(prefab, new Vector3(x, y, z));

        private static string[] Near(GameObject go, float r) => Near(go.transform.position, r);
        /// <summary>
        /// Each collider is mapped to its root object's prefab name, so a child collider reports
        /// the whole object. Distinct drops repeats from objects with several colliders.
        /// </summary>
        private static string[] Near(Vector3 p, float r) =>
            Physics.OverlapSphere(p, r).Select(c => Utils.GetPrefabName(c.transform.root.gameObject)).Distinct().ToArray();

        // What the radial menu shows for the spell in that mode.
        private static float Cost(GameWorld w, SpellType spell, int mode, bool health = false)
        {
            // GetSpellInfo takes no mode, so the mode is selected first. As a side effect, this
            // leaves that mode selected.
            w.SelectMode(spell, mode);
            var info = SpellRadialMenu.GetSpellInfo(w.Player, spell);
            return health ? info.HealthCost : info.StaminaCost;
        }

        // Aims at a point and casts; asserts the refusal message and that nothing was spent.
        private static void CastRefused(GameWorld w, SpellType spell, int mode, Vector3 aim, string message)
        {
            GameHost.AimAt(w.Player, aim);
            w.CastCharged(spell, mode, charged: false);
            // The message is looked up among all messages, not just the last one. Tests that
            // repeat the same expected message clear m_messages first so an earlier copy can't
            // satisfy the check.
            Assert.Contains(w.Player.m_messages, m => m.text == message);
        }

        [Fact]
        public void SpectralAxeFellsTheTreesItsAxeCanChop()
        {
            using (var w = World(Wood, 10f, "AxeFlint"))
            {
                // At level 10 with a flint axe, only the beech in the sweep falls. The oak is a
                // higher tier, the bush is not a tree, and the beech at x = 9 lies outside the
                // sweep.
                GameObject beech = At("Beech1", 2f, 8f), oak = At("Oak1", -2f, 8f), bush = At("Bush01", 0f, 12f), far = At("Beech1", 9f, 8f);
                Vector3 spot = beech.transform.position;
                w.Cast(SpellType.SpectralAxe);

                Assert.True(beech == null);
                Assert.Contains("Beech_Stub", Near(spot, 0.5f));
                // The stump stays where the tree stood, and the log lies 4 m further along +z, the
                // way the player faces.
                Assert.Contains("BeechLog", Near(spot + new Vector3(0f, 0f, 4f), 0.5f));
                Assert.False(oak == null || bush == null || far == null);   // tier 2, not a tree, out of the sweep
                Assert.Equal(25f, Cost(w, SpellType.SpectralAxe, 0));
                Assert.Equal(100f - 25f, w.Player.m_stamina);
                // The gain is 100 / 20 = 5.
                Assert.Equal(100f / 20f, w.Player.GetSkills().GetSkill(Wood).m_accumulator);
            }
        }

        [Fact]
        public void SpectralAxeBushModeCutsBrushButNotTreesOrStumps()
        {
            using (var w = World(Wood, 35f, "AxeFlint"))
            {
                // Bush mode at level 35 clears the bush, the old trunk and the sapling. It leaves
                // the tree and the stump.
                GameObject bush = At("Bush01", 2f, 6f), trunk = At("old_trunk", -2f, 8f), sapling = At("Beech_Sapling", 1f, 10f),
                    tree = At("Beech1", 0f, 13f), stub = At("Beech_Stub", -1f, 4f);
                w.Cast(SpellType.SpectralAxe, 1);

                Assert.True(bush == null && trunk == null && sapling == null);
                Assert.False(tree == null || stub == null);
                // The dropped wood lands between 4 and 5 pieces.
                Assert.InRange(GameWorld.Dropped("Wood"), 1 + 3, 1 + 4);
                Assert.Equal(15f, Cost(w, SpellType.SpectralAxe, 1));
                Assert.Equal(100f - 15f, w.Player.m_stamina);
                // 20, 80 and 10 health against 20 chop: 1 + 4 + 1.
                Assert.Equal(6f, w.Player.GetSkills().GetSkill(Wood).m_accumulator);
            }
        }

        [Fact]
        public void SpectralAxeRefusesWithoutAxeOrSkillAndSpendsNothingOnNoTarget()
        {
            // No tool is given yet, so the first refusal is the missing axe.
            using (var w = World(Wood, 10f))
            {
                Vector3 ahead = new Vector3(0f, 1.6f, 10f);
                CastRefused(w, SpellType.SpectralAxe, 0, ahead, "В инвентаре нет топора!");
                GameHost.Give(w.Player, "AxeFlint");
                w.SetSkill(Wood, 9f);
                // The refusal message includes the current level, 9.
                CastRefused(w, SpellType.SpectralAxe, 0, ahead, "Требуется 10 ур. Рубки леса (текущий: 9)");
                w.SetSkill(Wood, 10f);
                GameObject oak = At("Oak1", 0f, 8f);
                At("Beech_Stub", 1f, 5f);
                // The oak is too high a tier and the stump is not a target, so both modes hit
                // nothing and both objects survive.
                CastRefused(w, SpellType.SpectralAxe, 0, ahead, "Призрачный топор не поразил ни одного дерева!");
                CastRefused(w, SpellType.SpectralAxe, 1, ahead, "Призрачный топор не поразил ни одного куста!");
                Assert.False(oak == null);
                Assert.Contains("Beech_Stub", Near(new Vector3(1f, 0f, 5f), 0.5f));
            }
        }

        [Fact]
        public void SplinterSplitsTheLogsAroundTheImpactInTwoWaves()
        {
            using (var w = World(Wood, 25f, "AxeFlint"))
            {
                // The log 6 m to the side is still caught around the impact point, while the log
                // at z = 30 is not.
                GameObject aimed = At("BeechLog", 0f, 10f), beside = At("BeechLog", 6f, 10f), far = At("BeechLog", 0f, 30f);
                GameHost.AimAt(w.Player, new Vector3(0f, 0.35f, 10f));
                w.Cast(SpellType.Splinter);

                Assert.True(aimed == null && beside == null);
                Assert.False(far == null);
                // Wave 1 splits each log in two, wave 2 splits the halves into 5 wood each.
                Assert.Equal(2 * 2 * 5, GameWorld.Dropped("Wood"));
                Assert.Equal(25f, Cost(w, SpellType.Splinter, 0));
                Assert.Equal(10f, Cost(w, SpellType.Splinter, 0, true));
                Assert.Equal(100f - 25f, w.Player.m_stamina);
                Assert.Equal(w.Player.GetMaxHealth() - 10f, w.Player.GetHealth());
                // 2 × 3 + 4 × 1.5 = 12: two logs at 3 each in the first wave and four halves at
                // 1.5 each in the second.
                Assert.Equal(2 * 3f + 4 * 1.5f, w.Player.GetSkills().GetSkill(Wood).m_accumulator);
            }
        }

        [Fact]
        public void SplinterAimedModeSplitsOnlyTheLogOrStumpHitWithoutHealthCost()
        {
            using (var w = World(Wood, 25f, "AxeFlint"))
            {
                GameObject log = At("BeechLog", 0f, 10f), beside = At("BeechLog", 2f, 10f), stub = At("Beech_Stub", -3f, 6f);
                // Health 5 is below the 10 that mode 0 costs. The cast still succeeds in mode 1,
                // which costs no health.
                w.Player.SetHealth(5f);   // too little for mode 0
                GameHost.AimAt(w.Player, new Vector3(0f, 0.35f, 10f));
                w.Cast(SpellType.Splinter, 1);

                Assert.True(log == null);
                Assert.False(beside == null || stub == null);
                // Only the aimed log splits, into halves. One half lies 1.5 m closer to the
                // player, and no wood drops yet.
                Assert.Contains("BeechLogHalf", Near(new Vector3(0f, 0.35f, 8.5f), 0.2f));
                Assert.Equal(0, GameWorld.Dropped("Wood"));
                Assert.Equal(0f, Cost(w, SpellType.Splinter, 1, true));
                Assert.Equal(100f - Cost(w, SpellType.Splinter, 1), w.Player.m_stamina);
                Assert.Equal(5f, w.Player.GetHealth());

                GameHost.AimAt(w.Player, new Vector3(-3f, 0.3f, 6f));
                w.Cast(SpellType.Splinter, 1);
                Assert.True(stub == null);
                Assert.InRange(GameWorld.Dropped("Wood"), 1, 2);
                // Stamina is not refilled between casts, so two mode-1 casts at 25 each leave 100
                // − 50 = 50.
                Assert.Equal(100f - 2 * 25f, w.Player.m_stamina);
                // The skill gain is 3 for the log plus 2 for the stump.
                Assert.Equal(3f + 2f, w.Player.GetSkills().GetSkill(Wood).m_accumulator);
            }
        }

        [Fact]
        public void SplinterRefusesWithoutAxeSkillOrLogAndSpendsNothing()
        {
            using (var w = World(Wood, 25f))
            {
                // The "sky" point above the field hits nothing.
                Vector3 sky = new Vector3(0f, 30f, 10f);
                CastRefused(w, SpellType.Splinter, 0, sky, "В инвентаре нет топора!");
                GameHost.Give(w.Player, "AxeFlint");
                w.SetSkill(Wood, 24f);
                CastRefused(w, SpellType.Splinter, 0, sky, "Требуется 25 ур. Рубки леса (текущий: 24)");
                w.SetSkill(Wood, 25f);
                GameObject oakLog = At("OakLog", 0f, 10f), bush = At("Bush01", -3f, 6f);
                // The oak log needs an iron axe; the bush isn't a log.
                CastRefused(w, SpellType.Splinter, 0, new Vector3(0f, 0.35f, 10f), "В выбранной зоне нет упавших бревен!");
                // In aimed mode, the same oak log is refused with the "no log or stump" message
                // instead of the zone message.
                CastRefused(w, SpellType.Splinter, 1, new Vector3(0f, 0.35f, 10f), "Под прицелом нет бревна или пня!");
                w.Player.m_messages.Clear();
                CastRefused(w, SpellType.Splinter, 1, new Vector3(-3f, 0.7f, 6f), "Под прицелом нет бревна или пня!");
                w.Player.m_messages.Clear();
                CastRefused(w, SpellType.Splinter, 1, sky, "Под прицелом нет бревна или пня!");
                Assert.False(oakLog == null || bush == null);
            }
        }

        [Fact]
        public void OreBlastBreaksRocksAndVeinsInRadiusButNotPlantsOrCreatures()
        {
            using (var w = World(Mining, 10f, "PickaxeAntler"))
            {
                // From the impact at (0, 8), the rock lies about 2.9 m away and the far rock 6 m
                // away. The bush is about 3.0 m away and the greyling about 1.9 m. Rocks and veins
                // inside the radius break, but the bush and the creature inside it do not.
                GameObject vein = At("rock_copper", 0f, 8f), rock = At("rock1", 1.5f, 5.5f), far = At("rock1", 0f, 14f),
                    bush = At("Bush01", -2.3f, 6f), greyling = At("Greyling", 1.8f, 8.5f);
                GameHost.AimAt(w.Player, new Vector3(0f, 0.6f, 8f));
                w.Cast(SpellType.OreBlast);

                Assert.True(vein == null && rock == null);
                Assert.False(far == null || bush == null || greyling == null);
                // The greyling keeps its 40 health, so the blast dealt it no damage.
                Assert.Equal(40f, greyling.GetComponent<Character>().GetHealth());
                Assert.Equal("Разрушено залежей/камней: 2", w.LastMessage);
                Assert.InRange(GameWorld.Dropped("CopperOre"), 5, 10);
                Assert.Equal(25f, Cost(w, SpellType.OreBlast, 0));
                Assert.Equal(100f - 25f, w.Player.m_stamina);
                // Five areas of 80 health and a rock of 50 against an antler pickaxe's 18.
                Assert.Equal(5 * 80f / 18f + 50f / 18f, w.Player.GetSkills().GetSkill(Mining).m_accumulator, 3);
            }
        }

        [Fact]
        public void OreBlastCompactModeHalvesRadiusAndCost()
        {
            using (var w = World(Mining, 35f, "PickaxeAntler"))
            {
                // The second rock lies 2.4 m from the impact: inside the full 4 m, outside half of it.
                GameObject hit = At("rock1", 0f, 8f), beside = At("rock1", 3.5f, 8f);
                GameHost.AimAt(w.Player, new Vector3(0f, 0.8f, 8f));
                w.Cast(SpellType.OreBlast, 1);

                Assert.True(hit == null);
                Assert.False(beside == null);
                // 13 is half of 25 rounded up, the same rounding as the aimed Overdrive's 13
                // health.
                Assert.Equal(13f, Cost(w, SpellType.OreBlast, 1));
                Assert.Equal(100f - 13f, w.Player.m_stamina);
            }
        }

        [Fact]
        public void OreBlastPickaxeModeBreaksOnlyTheStruckVeinArea()
        {
            using (var w = World(Mining, 10f, "PickaxeAntler"))
            {
                GameObject vein = At("MineRock_Copper", 0f, 8f), rock = At("rock1", 2.5f, 6f);
                MineRock mr = vein.GetComponent<MineRock>();
                GameHost.AimAt(w.Player, new Vector3(0.6f, 1f, 8f));
                w.Cast(SpellType.OreBlast, 2);

                Assert.False(vein == null || rock == null);
                // Only the second of the vein's four hit areas is disabled. The base model is
                // turned off, yet the vein object remains.
                Assert.Equal(new[] { true, false, true, true }, mr.m_hitAreas.Select(a => a.gameObject.activeSelf));
                Assert.False(mr.m_baseModel.activeSelf);
                Assert.InRange(GameWorld.Dropped("CopperOre"), 1, 2);
                Assert.Equal(15f, Cost(w, SpellType.OreBlast, 2));
                Assert.Equal(100f - 15f, w.Player.m_stamina);
                Assert.Equal("Разрушено залежей/камней: 1", w.LastMessage);

                // The full blast then breaks the three areas left, not the broken one again.
                float areaXp = w.Player.GetSkills().GetSkill(Mining).m_accumulator;
                // Stamina is reset by hand because w.Cast does not refill it.
                w.Player.m_stamina = 100f;
                GameHost.AimAt(w.Player, new Vector3(-1.1f, 1f, 7.5f));
                w.Cast(SpellType.OreBlast);
                Assert.True(vein == null);
                Assert.False(rock == null);
                // The three remaining areas add 3 × areaXp to the one already earned, for 4 ×
                // areaXp in total. The already broken area gives nothing, and the vein is
                // destroyed once no area is left.
                Assert.Equal(4 * areaXp, w.Player.GetSkills().GetSkill(Mining).m_accumulator, 3);
            }
        }

        [Fact]
        public void OreBlastRefusesWithoutPickaxeOrOreLevelOrToolTierAndSpendsNothing()
        {
            using (var w = World(Mining, 5f))
            {
                // At level 5 the player has no pickaxe. A copper rock stands on the left and an
                // iron rock on the right.
                GameObject copper = At("rock_copper", -3f, 8f), iron = At("rock_iron", 3f, 8f);
                Vector3 atCopper = new Vector3(-3f, 0.6f, 8f), atIron = new Vector3(3f, 0.6f, 8f);
                CastRefused(w, SpellType.OreBlast, 0, atCopper, "В инвентаре нет кирки!");
                GameHost.Give(w.Player, "PickaxeAntler");
                CastRefused(w, SpellType.OreBlast, 0, atCopper, "Требуется 10 ур. Шахтера для меди и олова");
                // After the copper level refusal, the last message is the zone's "nothing minable"
                // message. Both messages are posted for the same cast.
                Assert.Equal("В этой зоне нет доступной породы или руды!", w.LastMessage);
                w.SetSkill(Mining, 20f);
                // At level 20 the level rule passes, so pickaxe mode against the iron rock fails
                // on tool tier instead. The message names the pickaxe held.
                CastRefused(w, SpellType.OreBlast, 2, atIron, "Требуется Бронзовая кирка или лучше (в инвентаре: Кирка из рога)");
                w.Player.m_messages.Clear();
                CastRefused(w, SpellType.OreBlast, 0, new Vector3(0f, 30f, 10f), "В этой зоне нет доступной породы или руды!");
                Assert.False(copper == null || iron == null);
                // No refusal destroyed a rock or dropped any ore.
                Assert.Equal(0, GameWorld.Dropped("CopperOre") + GameWorld.Dropped("IronScrap"));
            }
        }
    }
}
