/*
 * Defines the selectable modes of several spells and tracks which mode each spell currently uses.
 * Modes maps a spell to its ordered mode array, where a mode's position matches its ModeIndex.
 * _activeModes stores the chosen index per spell, and an absent entry means mode 0. CycleMode
 * steps through the array, skipping modes whose skill requirement the player doesn't meet, and
 * notifies the mode plate UI. GetCurrentModeInfo reads the stored index back against the same
 * array.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RunescapeMagicValheim
{
    /// <summary>
    /// Describes one spell mode; ReqLevel and Skill together form an optional unlock requirement,
    /// and Name and Description are display text.
    /// </summary>
    public struct SpellModeInfo
    {
        public int ModeIndex;
        public string Name;
        public string Description;
        public float ReqLevel;
        public Skills.SkillType Skill;

        public SpellModeInfo(int modeIndex, string name, string description, float reqLevel = 0f, Skills.SkillType skill = Skills.SkillType.None)
        {
            ModeIndex = modeIndex;
            Name = name;
            Description = description;
            ReqLevel = reqLevel;
            Skill = skill;
        }

        /// <summary>
        /// A mode is unlocked when it has no level requirement or no skill. Otherwise the player's
        /// effective skill level must reach ReqLevel, so with ReqLevel 50 a level of 49.9 is locked
        /// and 50 unlocks it.
        /// </summary>
        public bool IsUnlocked(Player player)
        {
            if (ReqLevel <= 0f || Skill == Skills.SkillType.None)
                return true;
            return RunescapeMagicPlugin.GetEffectiveSkillLevel(player, Skill) >= ReqLevel;
        }
    }

    /// <summary>
    /// Mode choices are kept in a static dictionary keyed by spell only, so one choice per spell is
    /// shared by every Player passed in. Every mode 0 in the table has no requirement.
    /// </summary>
    public static class SpellModeManager
    {
        // Хранит текущий активный режим для каждого заклинания (заклинание -> modeIndex)
        private static readonly Dictionary<SpellType, int> _activeModes = new Dictionary<SpellType, int>();

        // Инициализация режимов для заклинаний
        public static readonly Dictionary<SpellType, SpellModeInfo[]> Modes = 
            new Dictionary<SpellType, SpellModeInfo[]>
        {
            { 
                SpellType.SpectralAxe, 
                new SpellModeInfo[] {
                    new SpellModeInfo(0, "Режим лесоруба", "Срубает только целые стоячие деревья"),
                    new SpellModeInfo(1, "Режим кустореза", "Срубает кустарники, молодняк и старые декоративные стволы (не трогает деревья и пни)")
                }
            },
            {
                SpellType.Splinter,
                new SpellModeInfo[] {
                    new SpellModeInfo(0, "Стандартный режим", "Расщепляет бревна в полном радиусе действия"),
                    new SpellModeInfo(1, "Точечный режим", "Расщепляет выбранное бревно или пенёк под прицелом (без затрат здоровья)")
                }
            },
            {
                SpellType.OreBlast,
                new SpellModeInfo[] {
                    new SpellModeInfo(0, "Стандартный режим", "Подрывает рудные жилы и валуны в полном радиусе"),
                    new SpellModeInfo(1, "Компактный режим", "Уменьшенный вдвое радиус взрыва и сниженный вдвое расход выносливости"),
                    new SpellModeInfo(2, "Режим кирки", "Точечный удар по жиле под прицелом (15 выносливости на старте, 5 на 55 ур.)")
                }
            },
            {
                SpellType.AreaHarvest,
                new SpellModeInfo[] {
                    new SpellModeInfo(0, "Стандартный режим", "Собирает все спелые культуры, ягоды и грибы в радиусе"),
                    new SpellModeInfo(1, "Режим подбора", "Собирает только лежащие на земле ресурсы прямо в инвентарь", 50f, Skills.SkillType.Farming),
                    new SpellModeInfo(2, "Точечный сбор", "Собирает только урожай или лежащие предметы того вида, на который наведен прицел")
                }
            },
            {
                SpellType.InstantGrow,
                new SpellModeInfo[] {
                    new SpellModeInfo(0, "Стандартный режим", "Мгновенно ускоряет рост всех культур и саженцев в радиусе"),
                    new SpellModeInfo(1, "Компактный режим", "Уменьшенный вдвое радиус роста (расход ресурсов уменьшен вдвое)"),
                    new SpellModeInfo(2, "Точечный рост", "Ускоряет рост только саженцев того вида, на который наведен прицел (расход уменьшен вдвое)")
                }
            },
            {
                SpellType.InventoryRepair,
                new SpellModeInfo[] {
                    new SpellModeInfo(0, "Свой инвентарь", "Чинит экипировку и инструменты в вашем инвентаре"),
                    new SpellModeInfo(1, "Режим прицела", "Чинит вещи в сундуке, на стойке для брони/предметов или у союзника под прицелом")
                }
            },
            {
                SpellType.PieceRepair,
                new SpellModeInfo[] {
                    new SpellModeInfo(0, "Стандартный ремонт", "Восстанавливает прочность поврежденных построек до 100%"),
                    new SpellModeInfo(1, "Режим укрепления", "Временно поднимает прочность построек до 150% (+50% щит, расход 10 HP)", 50f, Skills.SkillType.Crafting)
                }
            },
            {
                SpellType.Overdrive,
                new SpellModeInfo[] {
                    new SpellModeInfo(0, "Стандартный режим", "Перегружает все печи и механизмы в радиусе действия"),
                    new SpellModeInfo(1, "Точечный разгон", "Перегружает только ту станцию, на которую направлен прицел (расход уменьшен вдвое)")
                }
            }
        };
        // Возвращает текущий активный режим
        public static int GetCurrentMode(SpellType spell)
        {
            if (_activeModes.TryGetValue(spell, out int mode))
            {
                return mode;
            }
            return 0; // Режим по умолчанию всегда 0
        }

        // Получает информацию о текущем активном режиме заклинания
        public static SpellModeInfo GetCurrentModeInfo(Player player, SpellType spell)
        {
            // Spells without an entry, or with an empty array, get a placeholder standard mode; a
            // stored index outside the array is treated as 0.
            if (!Modes.TryGetValue(spell, out SpellModeInfo[] specialModes) || specialModes.Length == 0)
            {
                return new SpellModeInfo(0, "Стандартный режим", "");
            }
            int currentModeId = GetCurrentMode(spell);
            if (currentModeId < 0 || currentModeId >= specialModes.Length)
                currentModeId = 0;
            
            return specialModes[currentModeId];
        }

        public static void CycleMode(Player player, SpellType spell, int direction)
        {
            // A spell with fewer than two modes has nothing to cycle to, so the call does nothing.
            if (!Modes.TryGetValue(spell, out SpellModeInfo[] specialModes) || specialModes.Length <= 1)
                return;

            int currentModeId = GetCurrentMode(spell);
            int nextModeId = currentModeId;
            int total = specialModes.Length;

            // Бежим по кругу, пока не упремся в разблокированный или не вернемся к началу
            for (int i = 0; i < total; i++)
            {
                // Adding total before the modulo keeps negative steps down to -total in range,
                // e.g. total 3, current 0, direction -1 gives (0 - 1 + 3) % 3 = 2.
                nextModeId = (nextModeId + direction + total) % total;
                var modeInfo = specialModes[nextModeId];

                // The first unlocked mode in the step direction is stored. With a step of ±1 the
                // last iteration lands back on the current mode, so if that is the only unlocked
                // one it is stored again and the UI is still notified.
                if (modeInfo.IsUnlocked(player))
                {
                    _activeModes[spell] = nextModeId;
                    // Instance may be null, in which case the change is stored without a UI
                    // notification.
                    TopModePlateUI.Instance?.OnModeChanged();
                    return;
                }
            }

            // Если ни один режим не подошел (все недоступны), показываем сообщение
            for (int i = 0; i < total; i++)
            {
                // Reached only when no mode in the cycle is unlocked. locIdx is the mode one step
                // from the current one, and if it is locked its name and required level are shown
                // in a centre message.
                int locIdx = (currentModeId + direction + total) % total;
                var modeInfo = specialModes[locIdx];
                if (!modeInfo.IsUnlocked(player))
                {
                    player.Message(MessageHud.MessageType.Center, $"{modeInfo.Name} открывается на {modeInfo.ReqLevel} уровне навыка!");
                    return;
                }
            }
        }
    }
}
