/*
 * Runs the game from a text console. Main starts the host, then reads standard input line by line,
 * splits each line into words and hands them to Run, which dispatches on the first word. The
 * command cases read their arguments through Arg, Num, Vec, SkillArg, PlayerArg, Button and Item,
 * then act on the local player, the simulated input or the engine. Describe, Items, Name, Pos and
 * Texts turn game state into the printed lines. Any bad input becomes a FormatException; it is
 * caught for that line alone, so one mistake never stops the session. The state shared across
 * lines is s_player and the s_delivered count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RunescapeMagicValheim;
using SeedBed.Functions;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    // The game's console: one command a line from standard input until it ends. Player messages
    // and the BepInEx log print themselves (Player.Message, ManualLogSource); each input command
    // (not spawn, give, skills, heal, show) is followed by one frame.
    public static class Program
    {
        const string Help =
@"spawn <префаб> <x> <y> <z> [кол-во]   создать объект (Player — ещё один игрок)
raiseskill <навык> <уровень>          WoodCutting, Farming, Crafting, Pickaxes, Axes, Clubs
bonus <навык> <прибавка>              статус-эффект, прибавляющий к навыку
give <предмет> [кол-во] [прочность%] [игрок]  выдать предмет (можно изношенным; игрок: 2 — «Викинг 2»)
equip [предмет] | unequip             взять в руку (без имени — палочку) | убрать из руки
aim <x> <y> <z>                       навести камеру на точку
down|up <left|right|middle|alt>       нажать | отпустить
click [left|right|middle]             нажать и отпустить
mouse <x> <y>                         курсор на экране 1920x1080 (центр 960 540)
scroll <значение>                     колесо мыши (0.1 — вверх, -0.1 — вниз)
wait <секунды>                        дать пройти времени
hit <x> <y> <z> <урон>                ударить объект в точке
use <x> <y> <z> [предмет] [кол-во]    действие с объектом в точке (или положить в него предмет)
inventory                             открыть/закрыть окно инвентаря
heal                                  восстановить здоровье и выносливость
show [player [игрок]|near <x> <y> <z> [радиус]|menu|item <предмет>]   показать состояние";

        static Player s_player;
        // Routed calls already handed to the other players' clients.
        static int s_delivered;

        public static void Main()
        {
            // Sets the invariant culture so that every interpolated "{x:0.#}" in the output uses a
            // dot as the decimal separator on any machine. Num also passes InvariantCulture
            // itself, but the printed text depends on this line.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // This is the only place s_player is assigned, and nearly every command reads it, so
            // the host has to start before the loop.
            s_player = GameHost.Start();
            // In play the cursor is locked (in the screen centre), as after the menu closes.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Console.WriteLine("Игра запущена. Список команд: help");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A null separator array splits on any whitespace, and RemoveEmptyEntries drops
                // the gaps. For example, "  spawn   Wood 0 0 0" becomes five words. Blank lines
                // and lines whose first word starts with '#' are skipped as comments.
                string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0 || a[0].StartsWith("#")) continue;
                // Only the command word is lowercased. Prefab names, button names and skill names
                // keep their case, and Item and Button compare them exactly.
                a[0] = a[0].ToLowerInvariant();
                // With piped or file input, the normalised command is echoed (lowercase command,
                // single spaces), so the transcript shows which command produced each response.
                if (Console.IsInputRedirected) Console.WriteLine("> " + string.Join(" ", a));
                // Only FormatException is caught. Bad arguments and unknown commands print
                // "Ошибка: …" and the loop goes on, while any other exception still ends Main.
                try { Run(a); }
                catch (FormatException e) { Console.WriteLine("Ошибка: " + e.Message); }
                // This runs after every line that was not skipped, including a line that failed.
                // Passing s_delivered by ref lets the host keep its count from one line to the
                // next.
                GameHost.DeliverToOtherClients(ref s_delivered);
            }
        }

        static void Run(string[] a)
        {
            switch (a[0])
            {
                case "help": Console.WriteLine(Help); break;
                // The amount defaults to 1. The cast truncates toward zero, so "2.9" gives 2.
                case "spawn": Spawn(Arg(a, 1), Vec(a, 2), a.Length > 5 ? (int)Num(a, 5) : 1); break;
                case "raiseskill":
                    // The command sets the skill to an absolute level by passing the difference
                    // from the current one. For example, level 12 with target 30 passes 18, and
                    // target 5 passes -7. The skill is named by m_type.ToString(), so a lowercase
                    // "axes" typed by the user still reaches CheatRaiseSkill as "Axes".
                    Skills.Skill skill = s_player.GetSkills().GetSkill(SkillArg(a, 1));
                    s_player.GetSkills().CheatRaiseSkill(skill.m_type.ToString(), Num(a, 2) - skill.m_level);
                    break;
                case "bonus":
                    // A new StatusEffect is built on every call, named after the parsed skill.
                    // "bonus Axes 5" yields "bonus_Axes" and prints "+5". The "+0;-0" format
                    // rounds to a whole number and always shows a sign: 1.6 prints "+2", 0 prints
                    // "+0".
                    StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
                    (se.m_skillLevel, se.m_skillLevelModifier) = (SkillArg(a, 1), Num(a, 2));
                    se.name = "bonus_" + se.m_skillLevel;
                    s_player.GetSEMan().AddStatusEffect(se);
                    Console.WriteLine($"Бонус к навыку {se.m_skillLevel}: {se.m_skillLevelModifier:+0;-0}");
                    break;
                // The optional arguments are positional: amount (default 1), durability percent
                // (default -1, which leaves durability as it is), then player number (default the
                // local player). To give to player 2, you must also write the amount and the
                // durability.
                case "give": Give(Arg(a, 1), a.Length > 2 ? (int)Num(a, 2) : 1, a.Length > 3 ? Num(a, 3) : -1f, a.Length > 4 ? PlayerArg(a, 4) : s_player); break;
                case "equip":
                    // With no name, the host's HoldWand is called. With a name, Item throws when
                    // the local inventory holds no item of that prefab.
                    if (a.Length < 2) GameHost.HoldWand(s_player);
                    else s_player.EquipItem(Item(a[1]));
                    Engine.Step();
                    Console.WriteLine("В руке: " + Name(s_player.GetRightItem()));
                    break;
                case "unequip":
                    s_player.UnequipItem(s_player.GetRightItem());
                    Engine.Step();
                    // This always reports an empty hand, without reading the hand back after the
                    // frame.
                    Console.WriteLine("В руке: " + Name(null));
                    break;
                case "aim": GameHost.AimAt(s_player, Vec(a, 1)); break;
                case "down": case "up":
                    // "alt" maps to the left Alt key, and every other word goes through Button.
                    // The bool is true for "down" and false for "up".
                    if (Arg(a, 1) == "alt") Input.SetKey(KeyCode.LeftAlt, a[0] == "down");
                    else Input.SetMouseButton(Button(a[1]), a[0] == "down");
                    Engine.Step();
                    break;
                // With no button named, the click uses index 0, the left button.
                case "click": GameHost.Click(a.Length > 1 ? Button(a[1]) : 0); break;
                // x and y are screen pixels, with z fixed at 0.
                case "mouse": Input.SetMousePosition(new Vector3(Num(a, 1), Num(a, 2), 0f)); Engine.Step(); break;
                case "scroll": Input.SetAxis("Mouse ScrollWheel", Num(a, 1)); Engine.Step(); break;
                // Up to a minute at 60 frames a second; longer waits in 3600 longer frames.
                case "wait": Engine.Run(Num(a, 1), Mathf.Max(1f / 60f, Num(a, 1) / 3600f)); break;
                // The damage goes in as blunt damage only; see Hit.
                case "hit": Hit(Vec(a, 1), Num(a, 4)); break;
                case "use": Use(Vec(a, 1), a.Length > 4 ? a[4] : null, a.Length > 5 ? (int)Num(a, 5) : 1); break;
                case "inventory":
                    // This flips the inventory window's static visibility flag directly instead of
                    // simulating a key press. The frame after it lets the GUI react.
                    InventoryGui.m_visible = !InventoryGui.m_visible;
                    Engine.Step();
                    Console.WriteLine(InventoryGui.m_visible ? "Инвентарь открыт" : "Инвентарь закрыт");
                    break;
                case "heal":
                    s_player.SetHealth(s_player.GetMaxHealth());
                    // Stamina is written straight to the field, while health goes through
                    // SetHealth.
                    s_player.m_stamina = s_player.m_maxStamina;
                    Console.WriteLine("Здоровье и выносливость восстановлены");
                    break;
                case "show": Show(a); break;
                default: throw new FormatException($"неизвестная команда «{a[0]}» (список: help)");
            }
        }

        // --- arguments ---

        static string Arg(string[] a, int i) => i < a.Length ? a[i] : throw new FormatException("не хватает аргументов (список: help)");

        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent, but no thousands
        /// separator. "1e2" gives 100, and "1,5" is rejected. Arg runs first, so a[i] exists when
        /// the error message quotes it.
        /// </summary>
        static float Num(string[] a, int i) =>
            float.TryParse(Arg(a, i), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw new FormatException($"не число: «{a[i]}»");

        /// <summary>
        /// Reads three consecutive words starting at i. Spawn's Vec(a, 2), for example, takes a[2],
        /// a[3] and a[4] as x, y and z.
        /// </summary>
        static Vector3 Vec(string[] a, int i) => new Vector3(Num(a, i), Num(a, i + 1), Num(a, i + 2));

        /// <summary>
        /// The match ignores case. Enum.TryParse also accepts numbers, so IsDefined rejects values
        /// that are not members, such as "999", and None is refused explicitly.
        /// </summary>
        static Skills.SkillType SkillArg(string[] a, int i) =>
            Enum.TryParse(Arg(a, i), true, out Skills.SkillType s) && s != Skills.SkillType.None && Enum.IsDefined(s) ? s
                : throw new FormatException($"нет такого навыка: «{a[i]}»");

        // A player by number: 1 is the local one, 2 the first spawned («Викинг 2»), …
        static Player PlayerArg(string[] a, int i) => (int)Num(a, i) is int n && n >= 1 && n <= Player.s_players.Count ? Player.s_players[n - 1]
            : throw new FormatException($"нет игрока {a[i]}");

        /// <summary>
        /// The index is the mouse button number: left 0, right 1, middle 2. The match is
        /// case-sensitive because arguments are not lowercased.
        /// </summary>
        static int Button(string name) => Array.IndexOf(new[] { "left", "right", "middle" }, name) is int b && b >= 0 ? b
            : throw new FormatException($"нет такой кнопки: «{name}»");

        // The first inventory item of that prefab.
        static ItemDrop.ItemData Item(string prefab) =>
            s_player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                ?? throw new FormatException($"в инвентаре нет «{prefab}»");

        // --- actions ---

        static void Spawn(string prefab, Vector3 pos, int amount)
        {
            // A new player gets the next number. With one player present, the new one is "Викинг
            // 2", which is also what PlayerArg calls player 2. The amount is ignored for players.
            if (prefab == "Player")
            {
                Player other = GameHost.SpawnPlayer("Викинг " + (Player.s_players.Count + 1), pos);
                Console.WriteLine("Появился игрок " + other.GetPlayerName());
                return;
            }
            // A null from the host means the prefab name is unknown.
            GameObject go = GameHost.Spawn(prefab, pos) ?? throw new FormatException($"нет такого префаба: «{prefab}»");
            if (go.TryGetComponent(out ItemDrop drop))
                drop.m_itemData.m_stack = Mathf.Clamp(amount, 1, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
            Console.WriteLine("Создано: " + Describe(go));
        }

        static void Give(string prefab, int amount, float durabilityPercent, Player player)
        {
            // A null from the host means nothing could be given, which is reported as an input
            // error.
            ItemDrop.ItemData item = GameHost.Give(player, prefab, amount) ?? throw new FormatException($"не удалось выдать «{prefab}»");
            // The percent is clamped to 0–100 and scaled by the maximum durability. 50 on an item
            // with maximum 100 gives 50, and 150 gives 100. Any negative value, including the
            // default -1, leaves durability untouched.
            if (durabilityPercent >= 0f) item.m_durability = item.GetMaxDurability() * Mathf.Clamp01(durabilityPercent / 100f);
            // The pickup message is passed the requested amount.
            player.ShowPickupMessage(item, amount);
        }

        static void Hit(Vector3 point, float damage)
        {
            // Around orders objects nearest first, so this picks the closest object within 1 m
            // that has an IDestructible component.
            GameObject go = Around(point, 1f).FirstOrDefault(g => g.GetComponent<IDestructible>() != null) ?? throw new FormatException("там нечего ударить");
            HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = damage }, m_point = point };
            hit.SetAttacker(s_player);
            go.GetComponent<IDestructible>().Damage(hit);
            Engine.Step();
            // Unity's overloaded equality makes a destroyed GameObject equal null. A target broken
            // during the stepped frame therefore prints "Разрушено" instead of its state.
            Console.WriteLine(go != null ? Describe(go) : "Разрушено");
        }

        // E on the object (pick, tap) or, with an item, the item put into it: ore or fuel into a
        // smelter, a mead base into a fermenter, a seed into a seed bed, anything into a chest or stand.
        static void Use(Vector3 point, string prefab, int count)
        {
            // Item drops lying nearby are skipped, so the target is the nearest networked object
            // that is not a loose item.
            GameObject go = Around(point, 1f).FirstOrDefault(g => g.GetComponent<ItemDrop>() == null) ?? throw new FormatException("там ничего нет");
            bool done = false;
            // With no item given, the first matching component wins, in this order. An object with
            // none of them leaves done false.
            if (prefab == null)
            {
                if (go.TryGetComponent(out Pickable pickable)) done = pickable.Interact(s_player, false, false);
                else if (go.TryGetComponent(out PickableItem pickableItem)) done = pickableItem.Interact(s_player, false, false);
                else if (go.TryGetComponent(out Germination bed)) done = bed.Interact(s_player, false, false);
                else if (go.TryGetComponent(out Fermenter fermenter)) done = fermenter.Tap();
            }
            // Each pass moves one unit. The inventory item is looked up again on every pass
            // because the previous pass may have removed the last one, and Item then throws once
            // the inventory runs out.
            for (int n = 0; prefab != null && n < count; n++)
            {
                ItemDrop.ItemData item = Item(prefab);
                if (go.TryGetComponent(out Smelter smelter))
                    done = smelter.m_fuelItem != null && smelter.m_fuelItem.name == prefab ? smelter.AddFuel(1) == 1 : smelter.AddOre(prefab);
                else if (go.TryGetComponent(out Fermenter fermenter)) done = fermenter.AddItem(prefab);
                else if (go.TryGetComponent(out Germination bed))
                {
                    // A seed bed accepts a seed only while Empty. The seed's prefab name is then
                    // sent through the bed's ZNetView RPC.
                    done = bed.GetStatus() == Germination.Status.Empty;
                    if (done) go.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", prefab);
                }
                else
                {
                    // From a stack, a clone carries a single unit, so the original stays in the
                    // inventory to be decremented below. A lone item is moved as itself, with its
                    // equipped flag cleared.
                    ItemDrop.ItemData one = item.m_stack > 1 ? item.Clone() : item;
                    one.m_stack = 1;
                    one.m_equipped = false;
                    // The containers are tried in order: chest, then armor stand, then item stand.
                    // An object that is none of these refuses the item.
                    done = go.TryGetComponent(out Container chest) ? chest.GetInventory().AddItem(one)
                        : go.TryGetComponent(out ArmorStand stand) ? stand.AttachItem(one)
                        : go.TryGetComponent(out ItemStand itemStand) && itemStand.AttachItem(one);
                }
                // The loop stops at the first refusal, so the inventory loses only the units that
                // were accepted.
                if (!done) break;
                if (item.m_stack > 1) item.m_stack--;
                else
                {
                    // Taking the last unit unequips it before removing it, so the hand never keeps
                    // an item that has left the inventory.
                    s_player.UnequipItem(item);
                    s_player.GetInventory().RemoveItem(item);
                }
            }
            Engine.Step();
            // As in Hit, an object destroyed during the frame compares equal to null and is
            // reported as gone.
            Console.WriteLine((done ? "" : "Ничего не произошло: ") + (go != null ? Describe(go) : "объект исчез"));
        }

        // --- state ---

        static void Show(string[] a)
        {
            // "show" with no argument behaves as "show player" for the local player.
            string what = a.Length > 1 ? a[1] : "player";
            if (what == "near")
            {
                Vector3 point = Vec(a, 2);
                // The radius defaults to 10 m. It applies both to the player distance check and to
                // the overlap sphere.
                float radius = a.Length > 5 ? Num(a, 5) : 10f;
                // Players are checked by straight distance from their transform. The objects that
                // follow come from collider overlap, nearest first.
                foreach (Player p in Player.s_players)
                    if (Vector3.Distance(p.transform.position, point) <= radius)
                        Console.WriteLine($"  игрок {p.GetPlayerName()} {Pos(p.transform.position)}: здоровье {p.GetHealth():0.#}/{p.GetMaxHealth():0.#}");
                foreach (GameObject go in Around(point, radius)) Console.WriteLine("  " + Describe(go));
            }
            else if (what == "menu")
            {
                // The camera distance, the look yaw and pitch, and the cursor lock mode printed
                // here are what the mouse and scroll commands change.
                Console.WriteLine($"Камера: дистанция {GameCamera.instance.m_distance:0.##}, взгляд {s_player.m_lookYaw:0}°/{s_player.m_lookPitch:0}°; курсор {Cursor.lockState}");
                Console.WriteLine("Плашка: " + Texts(TopModePlateUI.Instance));
                // Every newline in the menu text is followed by two spaces, so all lines of the
                // menu print indented under "Меню:".
                Console.WriteLine(SpellRadialMenu.IsVisible ? "Меню:\n  " + Texts(SpellRadialMenu.Instance).Replace("\n", "\n  ") : "Меню закрыто");
                // The wheel's pictures: a PNG's file name, an item icon's prefab, or drawn / none.
                if (SpellRadialMenu.IsVisible)
                    Console.WriteLine("Значки: " + string.Join(", ", SpellRadialMenu.Instance.GetComponentsInChildren<Image>()
                        .Where(i => i.name != "LockOverlay" && i.transform.parent.name != "UpgradesPanel" && i.name != "Divider")
                        .Select(i => (i.name == "Icon" || i.name == "SlotFrame" ? i.transform.parent.name + "/" : "") + i.name + " " + Sprite(i.sprite))));
            }
            else if (what == "item") Console.WriteLine(Item(Arg(a, 2)).GetTooltip() + "\nЗначок: " + Sprite(Item(a[2]).m_shared.m_icons?.FirstOrDefault()));
            else if (what == "player")
            {
                // A player number selects another player through PlayerArg; without one, the local
                // player is shown.
                Player p = a.Length > 2 ? PlayerArg(a, 2) : s_player;
                Console.WriteLine($"{p.GetPlayerName()}: здоровье {p.GetHealth():0.#}/{p.GetMaxHealth():0.#}, выносливость {p.GetStamina():0.#}/{p.m_maxStamina:0.#}");
                var skills = new List<string>();
                // Lists every skill type except None, whether or not the player has trained it.
                foreach (Skills.SkillType t in Enum.GetValues<Skills.SkillType>())
                {
                    if (t == Skills.SkillType.None) continue;
                    Skills.Skill s = p.GetSkills().GetSkill(t);
                    float effective = RunescapeMagicPlugin.GetEffectiveSkillLevel(p, t);
                    // A note is added only when the effective level differs from the floored
                    // stored level. Level 12.7 with effective 15 prints "12.7 (с бонусом 15)". An
                    // effective 12 at that level adds nothing.
                    skills.Add($"{t} {s.m_level:0.##}" + (effective != Mathf.Floor(s.m_level) ? $" (с бонусом {effective})" : "") + $" [опыт {s.m_accumulator:0.##}]");
                }
                Console.WriteLine("Навыки: " + string.Join(", ", skills));
                Console.WriteLine("Инвентарь:");
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                    Console.WriteLine($"  {Name(i)} x{i.m_stack}" + (i.m_shared.m_useDurability ? $", прочность {i.m_durability:0.#}/{i.GetMaxDurability():0.#}" : "") + (i.m_equipped ? " (в руке)" : ""));
                // Each known recipe name is passed through localization before printing.
                Console.WriteLine("Рецепты: " + string.Join(", ", p.m_knownRecipes.Select(Localization.instance.Localize)));
            }
            else throw new FormatException($"нечего показать: «{what}»");
        }

        // The networked objects whose colliders reach into the sphere, nearest first.
        static List<GameObject> Around(Vector3 point, float radius) =>
            Physics.OverlapSphere(point, radius)
                .Select(c => (view: c.GetComponentInParent<ZNetView>(), d: c.bounds.SqrDistance(point)))
                .Where(x => x.view != null).OrderBy(x => x.d).Select(x => x.view.gameObject).Distinct().ToList();

        /// <summary>
        /// Each component the object has adds its own fragment, so an object with several of them
        /// lists them all. The result reads "Prefab (x, y, z): fragment, fragment".
        /// </summary>
        static string Describe(GameObject go)
        {
            var s = new List<string>();
            // zdo is null when the object has no ZNetView. The TreeLog and Plant fragments use it
            // through ?. and ??.
            ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
            if (go.TryGetComponent(out TreeBase tree)) s.Add($"здоровье {tree.GetHealth():0.#}/{tree.m_health:0.#}");
            // Health comes from the ZDO, with the log's m_health as the default when unset. With
            // no ZDO, the nullable result prints as an empty value.
            if (go.TryGetComponent(out TreeLog log)) s.Add($"здоровье {zdo?.GetFloat(ZDOVars.s_health, log.m_health):0.#}/{log.m_health:0.#}");
            if (go.TryGetComponent(out Destructible des)) s.Add($"здоровье {des.GetHealth():0.#}/{des.m_health:0.#}");
            if (go.TryGetComponent(out WearNTear wear)) s.Add($"прочность {wear.GetHealth():0.#}/{wear.m_health:0.#}");
            // MineRock5 counts hit areas with health above 0. MineRock counts hit-area objects
            // that are still active and skips null entries.
            if (go.TryGetComponent(out MineRock5 rock5)) s.Add($"целых частей {rock5.m_hitAreas.Count(h => h.m_health > 0f)}/{rock5.m_hitAreas.Count}");
            if (go.TryGetComponent(out MineRock rock)) s.Add($"целых частей {rock.m_hitAreas.Count(h => h != null && h.gameObject.activeSelf)}/{rock.m_hitAreas.Length}");
            if (go.TryGetComponent(out Character character)) s.Add($"здоровье {character.GetHealth():0.#}/{character.GetMaxHealth():0.#}");
            if (go.TryGetComponent(out ItemDrop drop)) s.Add($"{Name(drop.m_itemData)} x{drop.m_itemData.m_stack}");
            if (go.TryGetComponent(out Pickable pickable)) s.Add(pickable.m_picked ? "собрано" : "созрело");
            if (go.TryGetComponent(out Plant plant))
                s.Add($"растёт, осталось {plant.m_growTime - WorldUtil.SecondsSince(zdo?.GetLong(ZDOVars.s_plantTime) ?? 0L):0} с");
            if (go.TryGetComponent(out Germination bed)) s.Add($"грядка: {bed.GetStatus()}, прошло {bed.GetGerminationTime():0} с");
            if (go.TryGetComponent(out Smelter smelter))
                s.Add($"руда в очереди {smelter.GetQueueSize()}" + (smelter.GetQueueSize() > 0 ? $" ({smelter.GetQueuedOre()})" : "") + $", топливо {smelter.GetFuel():0.#}");
            if (go.TryGetComponent(out Fermenter fermenter)) s.Add($"бочка: {fermenter.GetStatus()} {fermenter.GetContent()}");
            if (go.TryGetComponent(out Container chest)) s.Add("внутри: " + Items(chest.GetInventory().GetAllItems()));
            if (go.TryGetComponent(out ArmorStand stand)) s.Add("на стойке: " + Items(stand.GetItems()));
            if (go.TryGetComponent(out ItemStand itemStand)) s.Add("на подставке: " + Items(itemStand.GetItems()));
            return $"{Utils.GetPrefabName(go)} {Pos(go.transform.position)}" + (s.Count > 0 ? ": " + string.Join(", ", s) : "");
        }

        /// <summary>
        /// An empty list prints "пусто". Otherwise each item shows its name and count, plus current
        /// and maximum durability in parentheses when it uses durability.
        /// </summary>
        static string Items(List<ItemDrop.ItemData> items) => items.Count == 0 ? "пусто" : string.Join(", ", items.Select(i =>
            $"{Name(i)} x{i.m_stack}" + (i.m_shared.m_useDurability ? $" ({i.m_durability:0.#}/{i.GetMaxDurability():0.#})" : "")));

        /// <summary>
        /// A null item prints "ничего", which is also how an empty hand is shown.
        /// </summary>
        static string Name(ItemDrop.ItemData item) => item == null ? "ничего" : Localization.instance.Localize(item.m_shared.m_name);

        /// <summary>
        /// A missing sprite prints "нет". A sprite with an empty name prints "нарисован", and any
        /// other sprite prints its name.
        /// </summary>
        static string Sprite(Sprite sprite) => sprite == null ? "нет" : string.IsNullOrEmpty(sprite.name) ? "нарисован" : sprite.name;

        /// <summary>
        /// Each coordinate is printed with at most one decimal, e.g. (12.3, 0, -4.5).
        /// </summary>
        static string Pos(Vector3 p) => $"({p.x:0.#}, {p.y:0.#}, {p.z:0.#})";

        // The visible texts under a UI object, rich-text tags left out as the screen shows them.
        static string Texts(Component ui)
        {
            // The regex removes every <…> tag, so "<b>Огонь</b>" becomes "Огонь". Texts left empty
            // are dropped.
            var texts = ui != null ? ui.GetComponentsInChildren<Text>().Select(t => Regex.Replace(t.text ?? "", "<[^>]*>", "")).Where(t => t != "") : null;
            // A null component and a component with no visible text both print "не видна".
            return texts != null && texts.Any() ? string.Join("\n", texts) : "не видна";
        }
    }
}
