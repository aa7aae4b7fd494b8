using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Example;
using RunescapeMagicValheim;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Starts the world through the example host for one test; the plugin and the game keep static
    // state, so tests run one at a time and each starts clean.
    public sealed class GameWorld : IDisposable
    {
        public readonly List<(LogLevel level, string text)> Log = new List<(LogLevel, string)>();
        public readonly Player Player;

        public GameWorld()
        {
            ManualLogSource.Logged += OnLogged;
            RunescapeMagicPlugin.CurrentSpell = SpellType.SpectralAxe;
            var modes = (Dictionary<SpellType, int>)typeof(SpellModeManager)
                .GetField("_activeModes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            modes.Clear();
            // The cast cooldown counts from the last world's clock, which restarts with each world.
            typeof(WandInputPatches).GetField("_lastCastTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            // The world is torn down with the plugin unloaded first, so Game.OnDestroy's reset never runs.
            PlayerRpcPatches.ResetRegistration();
            // The stump index outlives a world in one process; in the game the prefabs do too.
            SpellMechanics.StubToTreePrefab.Clear();
            Player = GameHost.Start();
        }

        // A left click with the spell and mode selected, then the frames the spell needs.
        public void Cast(SpellType spell, int mode = 0, float seconds = 3f)
        {
            SelectMode(spell, mode);
            RunescapeMagicPlugin.CurrentSpell = spell;
            GameHost.Click(0);
            Engine.Run(seconds);
        }

        // Casts and checks that the spell spent exactly what the radial menu shows for it, or nothing.
        public void CastCharged(SpellType spell, int mode, bool charged = true)
        {
            SelectMode(spell, mode);
            var info = SpellRadialMenu.GetSpellInfo(Player, spell);
            float stamina = Player.m_stamina, health = Player.GetHealth();
            Cast(spell, mode);
            Assert.Equal(charged ? info.StaminaCost : 0f, stamina - Player.m_stamina, 3);
            Assert.Equal(charged ? info.HealthCost : 0f, health - Player.GetHealth(), 3);
        }

        public void SelectMode(SpellType spell, int mode)
        {
            for (int i = 0; i < 3 && SpellModeManager.GetCurrentMode(spell) != mode; i++) SpellModeManager.CycleMode(Player, spell, 1);
            Assert.Equal(mode, SpellModeManager.GetCurrentMode(spell));
        }

        public void SetSkill(Skills.SkillType skill, float level) => Player.GetSkills().GetSkill(skill).m_level = level;

        public static int Dropped(string prefab) =>
            ItemDrop.s_instances.Where(d => d != null && Utils.GetPrefabName(d.gameObject) == prefab).Sum(d => d.m_itemData.m_stack);

        public string LastMessage => Player.m_messages.Count > 0 ? Player.m_messages[Player.m_messages.Count - 1].text : null;

        private void OnLogged(LogLevel level, string source, string text) => Log.Add((level, text));

        public void Dispose()
        {
            var errors = Engine.Errors.ToArray();
            Engine.Reset();
            ManualLogSource.Logged -= OnLogged;
            // What the engine caught in Awake/Update/coroutines would pass unseen otherwise.
            Assert.Empty(errors);
        }
    }
}
