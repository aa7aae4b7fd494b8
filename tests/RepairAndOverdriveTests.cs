/*
 * These tests drive the wand's InventoryRepair, PieceRepair and Overdrive spells through GameWorld
 * casts. They then check item durability, piece health, station queues and fuel, the player's last
 * message and Crafting skill gain. Each test opens its own world in a using block, so the world is
 * disposed at the end. Within a test, casts run in sequence on shared state, so skill levels,
 * durability and health carry from one assertion block to the next. Reordering steps changes the
 * expected numbers. The helpers World, Cast, Worn and Wall build that state; Cast resets the
 * player before every cast.
 */
using System.Linq;
using Example;
using RunescapeMagicValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Jobs 15-17: Inventory Repair, Piece Repair and Overdrive, each mode through a left click.
    public class RepairAndOverdriveTests
    {
        private const Skills.SkillType Crafting = Skills.SkillType.Crafting;

        /// <summary>
        /// Every test here casts with the wand in hand, so each world starts with the wand already
        /// held.
        /// </summary>
        private static GameWorld World()
        {
            var world = new GameWorld();
            GameHost.HoldWand(world.Player);
            return world;
        }

        // A left click with full stamina and health; the cost must be what the radial menu shows (or nothing).
        private static void Cast(GameWorld w, SpellType spell, int mode, bool charged = true)
        {
            // Stamina and health are refilled before each cast, so after one cast the gap to the
            // maximum is exactly that cast's cost. OverdriveAimedRunsOnlyTheStationHit relies on
            // this when it reads 20 stamina and 13 health as the cost. Callers pass charged: false
            // for casts they expect to be refused.
            w.Player.m_stamina = w.Player.m_maxStamina;
            w.Player.SetHealth(w.Player.GetMaxHealth());
            w.CastCharged(spell, mode, charged);
        }

        private static ItemDrop.ItemData Worn(string prefab, float durability)
        {
            // The item is a Clone of the prefab's m_itemData, and only that clone gets the new
            // durability, so the prefab's own item data is never written here.
            var item = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_durability = durability;
            return item;
        }

        private static WearNTear Wall(string prefab, Vector3 pos, float health)
        {
            var wall = GameHost.Spawn(prefab, pos).GetComponent<WearNTear>();
            // The damage is written as the health value in the piece's ZDO, which the later
            // GetHealth assertions read back.
            wall.m_nview.GetZDO().Set(ZDOVars.s_health, health);
            return wall;
        }

        [Fact]
        public void InventoryRepairOwnItemsByLevelRatio()
        {
            using (var w = World())
            {
                var club = GameHost.Give(w.Player, "Club");
                var torch = GameHost.Give(w.Player, "Torch");
                club.m_durability = 10f;

                // Level 9 is one below the 10 the refusal message names. The club keeps its 10
                // durability, so nothing was repaired.
                w.SetSkill(Crafting, 9);
                Cast(w, SpellType.InventoryRepair, 0, charged: false);
                Assert.StartsWith("Требуется 10 ур. Ремесла", w.LastMessage);
                Assert.Equal(10f, club.m_durability);

                // The asserted gains fit a ratio of level / 50 of maximum durability: 20 / 50 =
                // 0.4, so the club goes 10 + 0.4 × 100 = 50. Later tests show the same fit with 30
                // → 60 % and 40 → 80 %.
                w.SetSkill(Crafting, 20);
                Cast(w, SpellType.InventoryRepair, 0);
                Assert.Equal(50f, club.m_durability, 3);   // + 40 % of 100
                // The torch stays at 20 and the message counts one item, so only the damaged club
                // was repaired.
                Assert.Equal(20f, torch.m_durability);
                Assert.Equal("Починено предметов: 1 (+40% прочности)", w.LastMessage);
                // After this single successful cast, the Crafting accumulator reads 0.75.
                Assert.Equal(0.75f, w.Player.GetSkills().GetSkill(Crafting).m_accumulator, 3);

                // At level 50 the ratio is 1.0, and 50 + 100 would pass the club's maximum. The
                // assertion of exactly 100 shows the result is capped at full durability.
                w.SetSkill(Crafting, 50);
                Cast(w, SpellType.InventoryRepair, 0);
                Assert.Equal(100f, club.m_durability, 3);
                Cast(w, SpellType.InventoryRepair, 0, charged: false);
                Assert.Equal("Все предметы в инвентаре целы!", w.LastMessage);
            }
        }

        [Fact]
        public void InventoryRepairAimedChestArmorStandItemStand()
        {
            using (var w = World())
            {
                // Level 30 gives 60 %: the chest's club goes 0 → 60, the armor stand's club 20 →
                // 80, and the stand's torch 2 → 14.
                w.SetSkill(Crafting, 30);
                var own = GameHost.Give(w.Player, "Club");
                own.m_durability = 10f;

                // The chest, the armor stand and the item stand sit 5 m apart on the line z = 6,
                // so each aim picks exactly one of them.
                var chest = GameHost.Spawn("piece_chest", new Vector3(0f, 0f, 6f)).GetComponent<Container>();
                var inChest = chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
                inChest.m_durability = 0f;
                var armor = Worn("Club", 20f);
                GameHost.Spawn("ArmorStand", new Vector3(5f, 0f, 6f)).GetComponent<ArmorStand>().AttachItem(armor);
                var onStand = Worn("Torch", 2f);
                GameHost.Spawn("itemstand", new Vector3(-5f, 0f, 6f)).GetComponent<ItemStand>().AttachItem(onStand);

                // The aim point is at the chest's position, slightly above the ground.
                GameHost.AimAt(w.Player, new Vector3(0f, 0.4f, 6f));
                Cast(w, SpellType.InventoryRepair, 1);
                Assert.Equal(60f, inChest.m_durability, 3);
                Assert.Equal("Починено предметов: 1 (+60% прочности)", w.LastMessage);

                GameHost.AimAt(w.Player, new Vector3(5f, 1f, 6f));
                Cast(w, SpellType.InventoryRepair, 1);
                Assert.Equal(80f, armor.m_durability, 3);

                GameHost.AimAt(w.Player, new Vector3(-5f, 0.3f, 6f));
                Cast(w, SpellType.InventoryRepair, 1);
                Assert.Equal(14f, onStand.m_durability, 3);   // 2 + 60 % of 20
                // The player's own club and the chest's club keep their values after the later
                // casts, so mode 1 repairs only the aimed target.
                Assert.Equal(10f, own.m_durability);
                Assert.Equal(60f, inChest.m_durability, 3);

                // Nothing damaged in the target, or no target at all: a message and nothing spent.
                inChest.m_durability = 100f;
                GameHost.AimAt(w.Player, new Vector3(0f, 0.4f, 6f));
                Cast(w, SpellType.InventoryRepair, 1, charged: false);
                Assert.Equal("Все предметы в цели целы!", w.LastMessage);
                // Aiming up and behind the player hits none of the spawned objects.
                GameHost.AimAt(w.Player, new Vector3(0f, 20f, -10f));
                Cast(w, SpellType.InventoryRepair, 1, charged: false);
                Assert.Equal("Под прицелом нет сундука, стойки или союзника!", w.LastMessage);
            }
        }

        [Fact]
        public void InventoryRepairAllySendsRpcToHisClientWhichRepairs()
        {
            using (var w = World())
            {
                // Level 40 gives the 0.8 ratio that appears as the RPC's second parameter.
                w.SetSkill(Crafting, 40);
                var own = GameHost.Give(w.Player, "Club");
                own.m_durability = 10f;
                // The ally's client is client 2; his Awake must not register the handler twice. Another
                // player stands behind him on the aim line.
                GameHost.SpawnPlayer("Дальний", new Vector3(0f, 0f, 11f)).m_nview.GetZDO().SetOwner(3L);
                Player ally = GameHost.SpawnPlayer("Союзник", new Vector3(0f, 0f, 6f));
                ally.m_nview.GetZDO().SetOwner(2L);
                var allyClub = GameHost.Give(ally, "Club");
                allyClub.m_durability = 0f;
                Assert.DoesNotContain(w.Log, l => l.text.Contains("RPC_RunescapeRepairInventory"));

                GameHost.AimAt(w.Player, ally.transform.position + Vector3.up);
                Cast(w, SpellType.InventoryRepair, 1);
                // Exactly one routed call is sent, and it goes to client 2, the ally's owner, not
                // to the player further back.
                var sent = Assert.Single(ZRoutedRpc.instance.m_sentToOthers);
                Assert.Equal(2L, sent.target);
                Assert.Equal("RPC_RunescapeRepairInventory", sent.method);
                Assert.Equal(new object[] { "Викинг", 0.8f }, sent.parameters);
                // On the caster's side nothing changes, neither the caster's club nor the ally's,
                // so the repair happens only where the call is handled.
                Assert.Equal(10f, own.m_durability);
                Assert.Equal(0f, allyClub.m_durability);

                // The ally's client: there he is the local player when the call arrives.
                Player.m_localPlayer = ally;
                ZRoutedRpc.instance.HandleRoutedRPC(1L, sent.method, sent.parameters);
                Player.m_localPlayer = w.Player;
                // 0 + 0.8 × 100 = 80, using the ratio carried in the call's parameters.
                Assert.Equal(80f, allyClub.m_durability, 3);
                Assert.Equal("Викинг восстановил прочность вашего снаряжения!", ally.m_messages.Last().text);

                // A new game session after Game.OnDestroy registers the handler again.
                Object.DestroyImmediate(Game.instance);
                // After Game.instance is destroyed, a new ZRoutedRpc is created and a player is
                // spawned. The check looks for the method name's GetStableHashCode key in the new
                // instance's m_functions.
                new ZRoutedRpc(false);
                GameHost.SpawnPlayer("Гость", new Vector3(10f, 0f, 0f));
                Assert.True(ZRoutedRpc.instance.m_functions.ContainsKey("RPC_RunescapeRepairInventory".GetStableHashCode()));
            }
        }

        [Fact]
        public void PieceRepairStationRuleAndBatchesOfFive()
        {
            using (var w = World())
            {
                // The seven wood walls stand 2 m apart from x = −6 to x = 6 at z = 8, each at 50
                // health. The stone wall is 3 m behind them at 100 health.
                var walls = Enumerable.Range(0, 7).Select(i => Wall("wood_wall", new Vector3(i * 2f - 6f, 0f, 8f), 50f)).ToList();
                var stone = Wall("stone_wall", new Vector3(0f, 0f, 11f), 100f);
                GameHost.AimAt(w.Player, new Vector3(0f, 1f, 8f));

                // Below Crafting 40 a wall of the workbench needs one in range; the stone wall needs none.
                Cast(w, SpellType.PieceRepair, 0);
                // The stone wall reaches 1500, its full health, while every wood wall stays at 50.
                Assert.Equal(1500f, stone.GetHealth());
                Assert.All(walls, p => Assert.Equal(50f, p.GetHealth()));

                var bench = GameHost.Spawn("piece_workbench", new Vector3(0f, 0f, -5f));
                w.Cast(SpellType.PieceRepair, 0, 0f);
                // The loop steps at most 60 frames and stops as soon as any wall reaches 200. At
                // that moment exactly five are full, which shows the first batch. The remaining
                // Engine.Run(1f) completes the other two, and the message still counts all seven.
                for (int i = 0; i < 60 && walls.All(p => p.GetHealth() < 200f); i++) Engine.Step();
                Assert.Equal(5, walls.Count(p => p.GetHealth() == 200f));
                Engine.Run(1f);
                Assert.All(walls, p => Assert.Equal(200f, p.GetHealth()));
                Assert.Equal("Отремонтировано построек: 7", w.LastMessage);

                Cast(w, SpellType.PieceRepair, 0, charged: false);
                Assert.Equal("В месте попадания нет поврежденных построек!", w.LastMessage);

                // From Crafting 40 the station is not needed.
                Object.DestroyImmediate(bench);
                // Wall 3 is damaged again after the bench is gone, so the repair at level 40 can
                // only have happened without a station in range.
                walls[3].m_nview.GetZDO().Set(ZDOVars.s_health, 20f);
                w.SetSkill(Crafting, 40);
                Cast(w, SpellType.PieceRepair, 0);
                Assert.Equal(200f, walls[3].GetHealth());
            }
        }

        [Fact]
        public void PieceRepairFortifyRaisesPiecesTo150Percent()
        {
            using (var w = World())
            {
                // Fortify leaves each piece at 1.5 times its full health: the damaged wood wall
                // goes 50 → 300 (full 200), and the full stone wall goes 1500 → 2250.
                w.SetSkill(Crafting, 50);
                var wood = Wall("wood_wall", new Vector3(0f, 0f, 8f), 50f);
                var stone = Wall("stone_wall", new Vector3(3f, 0f, 9f), 1500f);
                GameHost.AimAt(w.Player, new Vector3(0f, 1f, 8f));

                Cast(w, SpellType.PieceRepair, 1);
                Assert.Equal(300f, wood.GetHealth());
                Assert.Equal(2250f, stone.GetHealth());
                Assert.Equal("Укреплено построек: 2", w.LastMessage);

                // Both pieces are already at 150 %, so the second cast finds nothing to fortify.
                Cast(w, SpellType.PieceRepair, 1, charged: false);
                Assert.Equal("В месте попадания нет построек для укрепления!", w.LastMessage);
            }
        }

        [Fact]
        public void OverdriveWithinFuelAndLimitFinishesFermenterAndTellsOfNoFuel()
        {
            using (var w = World())
            {
                var low = GameHost.Spawn("smelter", new Vector3(-3f, 0f, 8f)).GetComponent<Smelter>();
                var full = GameHost.Spawn("smelter", new Vector3(3f, 0f, 8f)).GetComponent<Smelter>();
                // Both smelters hold five ores. The low smelter has 4 fuel and the full one has
                // 20.
                for (int i = 0; i < 5; i++) { low.AddOre("CopperOre"); full.AddOre("TinOre"); }
                low.AddFuel(4);
                full.AddFuel(20);
                var fermenter = GameHost.Spawn("fermenter", new Vector3(0f, 0f, 10f)).GetComponent<Fermenter>();
                fermenter.AddItem("MeadBaseTasty");
                GameHost.AimAt(w.Player, new Vector3(0f, 0.6f, 10f));

                // Level 29 is one below the required 30. The fermenter stays Fermenting, so
                // nothing ran.
                w.SetSkill(Crafting, 29);
                Cast(w, SpellType.Overdrive, 0, charged: false);
                Assert.StartsWith("Требуется 30 ур. Ремесла", w.LastMessage);
                Assert.Equal(Fermenter.Status.Fermenting, fermenter.GetStatus());

                // Crafting 30: at most 3 per station, and only as many as the fuel covers (2 per product).
                w.SetSkill(Crafting, 30);
                Cast(w, SpellType.Overdrive, 0);
                // At 2 fuel per product, 4 fuel covers 2 products, so the low smelter goes 5 → 3
                // in its queue with 0 fuel left. The full smelter reaches the limit of 3: its
                // queue goes 5 → 2 and its fuel 20 − 6 = 14. The dropped metal matches, 2 copper
                // and 3 tin.
                Assert.Equal((3, 0f), (low.GetQueueSize(), low.GetFuel()));
                Assert.Equal((2, 14f), (full.GetQueueSize(), full.GetFuel()));
                Assert.Equal((2, 3), (GameWorld.Dropped("Copper"), GameWorld.Dropped("Tin")));
                Assert.Equal(Fermenter.Status.Ready, fermenter.GetStatus());
                // The count 6 is 2 copper + 3 tin + 1 fermenter.
                Assert.Equal("Овердрайв обработал механизмов/ресурсов: 6", w.LastMessage);

                // With the full smelter's fuel at zero and the low one already empty, no smelter
                // can work. The cast is refused with the fuel message, and both queues stay as
                // they were.
                full.SetFuel(0f);
                Cast(w, SpellType.Overdrive, 0, charged: false);
                Assert.Equal("В печах нет угля/топлива для переплавки!", w.LastMessage);
                Assert.Equal((3, 2), (low.GetQueueSize(), full.GetQueueSize()));
            }
        }

        [Fact]
        public void OverdriveAimedRunsOnlyTheStationHit()
        {
            using (var w = World())
            {
                w.SetSkill(Crafting, 30);
                // The two smelters stand 3 m apart with equal loads, so the queue sizes show which
                // one ran.
                var aimed = GameHost.Spawn("smelter", new Vector3(-1.5f, 0f, 8f)).GetComponent<Smelter>();
                var beside = GameHost.Spawn("smelter", new Vector3(1.5f, 0f, 8f)).GetComponent<Smelter>();
                foreach (var s in new[] { aimed, beside })
                {
                    for (int i = 0; i < 5; i++) s.AddOre("CopperOre");
                    s.AddFuel(20);
                }

                GameHost.AimAt(w.Player, new Vector3(-1.5f, 1.5f, 8f));
                Cast(w, SpellType.Overdrive, 1);   // ceil(40 / 2), ceil(25 / 2)
                // These are exact costs because Cast refilled both stats first. The 25 health
                // halves to 12.5, which rounds up to 13.
                Assert.Equal(20f, w.Player.m_maxStamina - w.Player.m_stamina);
                Assert.Equal(13f, w.Player.GetMaxHealth() - w.Player.GetHealth());
                // The aimed smelter processed three ores (5 → 2), the station limit at level 30.
                // The other smelter was left untouched.
                Assert.Equal((2, 5), (aimed.GetQueueSize(), beside.GetQueueSize()));

                GameHost.AimAt(w.Player, new Vector3(0f, 20f, -10f));
                Cast(w, SpellType.Overdrive, 1, charged: false);
                Assert.Equal("В радиусе действия нет загруженных механизмов или бочек!", w.LastMessage);
                Assert.Equal((2, 5), (aimed.GetQueueSize(), beside.GetQueueSize()));
            }
        }
    }
}
