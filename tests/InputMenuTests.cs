/*
 * Drives the wand's input through a simulated engine. The helpers set mouse position, buttons and
 * the scroll axis on the fake Input and step one frame, so the plugin's per-frame code sees each
 * change. The tests check the player's attack and block state, the radial menu's visibility and
 * text, the mode plate, the current spell and mode, and the camera distance. Menu and plate text
 * are read from their static instances. Static state such as InventoryGui visibility and the icon
 * cache is restored in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Example;
using RunescapeMagicValheim;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    // Jobs 6-9: the wand's input, the radial menu, the modes and the custom icons.
    public class InputMenuTests
    {
        // The mouse at an offset from the screen centre (y up), then one frame.
        static void MouseAt(float dx, float dy)
        {
            // Screen positions start at the bottom left, so adding half the screen size turns the
            // offset into a point relative to the centre.
            Input.SetMousePosition(new Vector3(Screen.width * 0.5f + dx, Screen.height * 0.5f + dy, 0f));
            Engine.Step();
        }

        // Slot i sits at 90 - i * 45 degrees, clockwise from the top.
        static void Hover(int slot)
        {
            // Slot 0 lies straight up at 90 degrees, slot 2 to the right at 0 degrees and slot 3
            // down-right at -45 degrees.
            float a = (90f - slot * 45f) * Mathf.Deg2Rad;
            // The mouse goes 200 px out, well past the 35 px zone round the centre in which the
            // hover is kept.
            MouseAt(200f * Mathf.Cos(a), 200f * Mathf.Sin(a));
        }

        /// <summary>
        /// Each press, release or scroll gets its own frame, so the plugin sees the change before
        /// the next action.
        /// </summary>
        static void Button(int button, bool down) { Input.SetMouseButton(button, down); Engine.Step(); }
        static void Scroll(float v) { Input.SetAxis("Mouse ScrollWheel", v); Engine.Step(); }
        /// <summary>
        /// Inactive Text objects are included, so Contains checks cover the whole menu whatever
        /// part is showing.
        /// </summary>
        static string MenuText => string.Join("\n", SpellRadialMenu.Instance.GetComponentsInChildren<Text>(true).Select(t => t.text));
        static string PlateText => TopModePlateUI.Instance.GetComponentInChildren<Text>(true).text;

        [Fact]
        public void WandLeftClickCastsOnceRightButtonMenuClosesWithoutWandOrInput()
        {
            using (var world = new GameWorld())
            {
                Player p = world.Player;
                GameHost.HoldWand(p);

                // No axe: each cast of the Spectral Axe answers with one message.
                int before = p.m_messages.Count;
                // The first left click starts no vanilla attack.
                GameHost.Click(0);
                Assert.False(p.m_attack);
                // A second click straight after adds no further message, so only one cast
                // happened; the 0.7 s run below is what lets the next one through.
                GameHost.Click(0);
                Assert.Equal(before + 1, p.m_messages.Count);
                Assert.Equal(new[] { "swing_club" }, p.m_zanim.m_triggers);
                Assert.Null(p.m_currentAttack);
                Engine.Run(0.7f);
                GameHost.Click(0);
                Assert.Equal(before + 2, p.m_messages.Count);

                // The secondary attack and other characters keep the vanilla attack.
                GameHost.Click(2);
                Assert.True(p.m_currentAttackIsSecondary);
                Player other = GameHost.SpawnPlayer("Другой", new Vector3(5f, 0f, 0f));
                GameHost.HoldWand(other);
                // Another player holding the wand attacks the vanilla way: an attack object exists
                // and no swing trigger is set.
                Assert.True(other.StartAttack(null, false));
                Assert.NotNull(other.m_currentAttack);
                Assert.Empty(other.m_zanim.m_triggers);

                // The right button opens the menu instead of blocking; no cast while it is open.
                Button(1, true);
                Assert.True(SpellRadialMenu.IsVisible);
                Assert.False(p.m_blocking);
                // Blocking is forced on, yet IsBlocking still answers false while the menu is
                // open.
                p.m_blocking = true;
                Assert.False(p.IsBlocking());
                before = p.m_messages.Count;
                Engine.Run(0.7f);
                GameHost.Click(0);
                Assert.Equal(before, p.m_messages.Count);
                // Only the two triggers from the casts before the menu opened are present.
                Assert.Equal(2, p.m_zanim.m_triggers.Count);
                Button(1, false);
                Assert.False(SpellRadialMenu.IsVisible);

                // Putting the wand away or a window taking the input closes it.
                Button(1, true);
                p.UnequipItem(p.GetRightItem());
                Engine.Step();
                Assert.False(SpellRadialMenu.IsVisible);
                Button(1, false);
                GameHost.HoldWand(p);
                Button(1, true);
                Assert.True(SpellRadialMenu.IsVisible);
                // Setting the static flag makes the inventory count as open; the finally block
                // clears it so later steps and tests aren't affected.
                InventoryGui.m_visible = true;
                try
                {
                    Engine.Step();
                    Assert.False(SpellRadialMenu.IsVisible);
                }
                finally { InventoryGui.m_visible = false; }
            }
        }

        [Fact]
        public void MenuPicksSlotByMouseShowsItAndCommitsOrRefuses()
        {
            using (var world = new GameWorld())
            {
                Player p = world.Player;
                // Farming 40 plus a status effect of +10 gives an effective 50, which the menu
                // shows as 40+10.
                world.SetSkill(Skills.SkillType.Farming, 40f);
                StatusEffect bonus = ScriptableObject.CreateInstance<StatusEffect>();
                bonus.m_skillLevel = Skills.SkillType.Farming;
                bonus.m_skillLevelModifier = 10f;
                p.GetSEMan().AddStatusEffect(bonus);
                // Starting from OreBlast makes the switch to AreaHarvest visible once it is
                // committed.
                RunescapeMagicPlugin.CurrentSpell = SpellType.OreBlast;
                GameHost.HoldWand(p);
                MouseAt(0f, 0f);
                float yaw = p.m_lookYaw;

                Button(1, true);
                Assert.True(Hud.InRadial());
                // While the menu is open the cursor is freed and shown.
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                Assert.Contains("РУДНЫЙ ВЗРЫВ", MenuText);

                Hover(3);
                // Moving the mouse while the menu is open doesn't turn the player.
                Assert.Equal(yaw, p.m_lookYaw);
                Assert.Equal(SpellType.AreaHarvest, SpellRadialMenu.GetActiveOrHoveredSpell());
                string text = MenuText;
                Assert.Contains("СБОР В РАДИУСЕ", text);
                Assert.Contains("10 ВЫНОСЛ.", text);
                Assert.Contains("[Стандартный режим]", text);
                Assert.Contains("ТЕК: 50 <color=#66ff66>(40+10)</color>", text);
                Assert.Contains("Сбор в радиусе", PlateText);
                // Within 35 px of the centre the hovered slot stays.
                MouseAt(20f, -20f);
                Assert.Equal(SpellType.AreaHarvest, SpellRadialMenu.GetActiveOrHoveredSpell());

                // Releasing the right button commits the hovered spell and locks the cursor again.
                Button(1, false);
                Assert.Equal(SpellType.AreaHarvest, RunescapeMagicPlugin.CurrentSpell);
                Assert.Equal("Выбрано заклинание: Сбор в радиусе", world.LastMessage);
                Assert.False(Hud.InRadial());
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                // With the menu closed, the mouse turns the view again.
                MouseAt(100f, 0f);
                Assert.NotEqual(yaw, p.m_lookYaw);

                // Spectral Axe (slot 0) needs WoodCutting 10.
                Button(1, true);
                Hover(0);
                Button(1, false);
                // A locked spell is refused on release, and both the current spell and the plate
                // keep AreaHarvest.
                Assert.Equal("Это заклинание еще не открыто!", world.LastMessage);
                Assert.Equal(SpellType.AreaHarvest, RunescapeMagicPlugin.CurrentSpell);
                Assert.Contains("Сбор в радиусе", PlateText);
            }
        }

        [Fact]
        public void WheelCyclesModesInMenuAndWithAltThePlateFollows()
        {
            using (var world = new GameWorld())
            {
                Player p = world.Player;
                RunescapeMagicPlugin.CurrentSpell = SpellType.OreBlast;
                // The plate shows only while the wand is held.
                Assert.Null(TopModePlateUI.Instance.GetComponentInChildren<Text>());
                GameHost.HoldWand(p);
                MouseAt(0f, 0f);
                Assert.NotNull(TopModePlateUI.Instance.GetComponentInChildren<Text>());
                Assert.Equal("Рудный взрыв  •  <color=#FFDE59>[Стандартный режим]</color>", PlateText);
                GameCamera cam = GameCamera.instance;
                float dist = cam.m_distance;

                // Alt + wheel: the current spell's mode, past the 0.01 threshold; the camera stays.
                Input.SetKey(KeyCode.LeftAlt, true);
                // A scroll of 0.005 is under the threshold, so the mode stays 0.
                Scroll(0.005f);
                Assert.Equal(0, SpellModeManager.GetCurrentMode(SpellType.OreBlast));
                Scroll(0.1f);
                Assert.Equal(1, SpellModeManager.GetCurrentMode(SpellType.OreBlast));
                Assert.Contains("[Компактный режим]", PlateText);
                // Two steps down from 1 go to 0 and then wrap round to 2, the last of the three
                // modes.
                Scroll(-0.1f);
                Scroll(-0.1f);
                Assert.Equal(2, SpellModeManager.GetCurrentMode(SpellType.OreBlast));
                Assert.Contains("[Режим кирки]", PlateText);
                Assert.Equal(dist, cam.m_distance);

                // Not while a window takes the input, nor without the wand (then the camera zooms).
                InventoryGui.m_visible = true;
                // While the inventory is open the scroll changes nothing; the assert after the
                // next step confirms the mode is still 2.
                try { Scroll(0.1f); }
                finally { InventoryGui.m_visible = false; }
                ItemDrop.ItemData wand = p.GetRightItem();
                p.UnequipItem(wand);
                // Without the wand, Alt plus the wheel zooms the camera instead of changing the
                // mode.
                Scroll(0.1f);
                Assert.Equal(2, SpellModeManager.GetCurrentMode(SpellType.OreBlast));
                Assert.NotEqual(dist, cam.m_distance);
                p.EquipItem(wand);
                Input.SetKey(KeyCode.LeftAlt, false);
                dist = cam.m_distance;
                // With the wand but without Alt or the menu, the wheel also zooms and the mode
                // stays put.
                Scroll(0.1f);
                Assert.Equal(2, SpellModeManager.GetCurrentMode(SpellType.OreBlast));
                Assert.NotEqual(dist, cam.m_distance);

                // In the menu: the hovered spell's mode, skipping AreaHarvest mode 1 (Farming 50).
                dist = cam.m_distance;
                Button(1, true);
                Hover(3);
                // One step up from AreaHarvest's mode 0 skips the locked mode 1 and lands on 2;
                // OreBlast's mode is untouched.
                Scroll(0.1f);
                Assert.Equal(2, SpellModeManager.GetCurrentMode(SpellType.AreaHarvest));
                Assert.Equal(2, SpellModeManager.GetCurrentMode(SpellType.OreBlast));
                Assert.Contains("[Точечный сбор]", MenuText);
                Assert.Equal("Сбор в радиусе  •  <color=#FFDE59>[Точечный сбор]</color>", PlateText);
                Assert.Equal(dist, cam.m_distance);

                // The cost shown follows the mode: pickaxe 15, standard 25, compact ceil(25 / 2).
                Hover(2);
                Assert.Contains("15 ВЫНОСЛ.", MenuText);
                Scroll(0.1f);
                Assert.Contains("25 ВЫНОСЛ.", MenuText);
                Assert.Contains("[Стандартный режим]", PlateText);
                Scroll(0.1f);
                Assert.Contains("13 ВЫНОСЛ.", MenuText);
                Assert.Contains("[Компактный режим]", MenuText);
            }
        }

        [Fact]
        public void PngBesideThePluginReplacesIconMissingOneFallsBackWithWarning()
        {
            // The plugin looks for icons in a UI folder next to its assembly.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(SpellRadialMenu).Assembly.Location), "UI");
            string file = Path.Combine(dir, "icon_area_harvest.png");
            // Whether the folder existed is recorded so that cleanup removes it only if this test
            // created it.
            bool madeDir = !Directory.Exists(dir);
            Directory.CreateDirectory(dir);
            try
            {
                // A PNG signature and an IHDR chunk of 16 x 16.
                File.WriteAllBytes(file, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13,
                    (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 16, 0, 0, 0, 16, 8, 6, 0, 0, 0, 0, 0, 0, 0 });
                using (var world = new GameWorld())
                {
                    GameHost.HoldWand(world.Player);
                    Button(1, true);
                    Image Icon(SpellType s) => SpellRadialMenu.Instance.transform.Find($"MenuRoot/Slot_{s}/Icon").GetComponent<Image>();
                    // The sprite is named after the file without its extension and takes the 16 px
                    // width from the header.
                    Assert.Equal("icon_area_harvest", Icon(SpellType.AreaHarvest).sprite.name);
                    Assert.Equal(16, Icon(SpellType.AreaHarvest).sprite.texture.width);
                    // OreBlast has no file, so its icon falls back to PickaxeIron and a warning
                    // names the missing file.
                    Assert.Equal("PickaxeIron", Icon(SpellType.OreBlast).sprite.name);
                    Assert.Contains(world.Log, l => l.level == LogLevel.Warning && l.text.EndsWith("icon_ore_blast.png"));
                    Assert.DoesNotContain(world.Log, l => l.text.Contains("icon_area_harvest.png"));
                    Button(1, false);
                }
            }
            finally
            {
                // The file and any folder this test made are removed, and the private static
                // sprite cache is cleared so that later menus don't reuse the loaded icon.
                File.Delete(file);
                if (madeDir) Directory.Delete(dir);
                ((Dictionary<string, Sprite>)typeof(SpellRadialMenu).GetField("_customSpriteCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            }
        }
    }
}
