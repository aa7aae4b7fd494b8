/*
 * Checks the plugin's start-up and shutdown. Building a world loads the plugin, which must log
 * success and the SeedBed integration with no error, and must register Harmony patches under its
 * GUID on every listed game and SeedBed method. Destroying the plugin's object and stepping one
 * frame must remove all of them.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using RunescapeMagicValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadPatchesEveryTargetAndDestroyUnpatches()
        {
            using (var world = new GameWorld())
            {
                Assert.Contains(world.Log, l => l.level == LogLevel.Info && l.text.Contains("v1.1.3 успешно загружен!"));
                Assert.DoesNotContain(world.Log, l => l.level == LogLevel.Error);
                Assert.Contains(world.Log, l => l.text.Contains("Интеграция с модом SeedBed успешно подключена"));

                var patched = Harmony.GetAllPatchedMethods()
                    .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(RunescapeMagicPlugin.PluginGUID)).ToList();
                // Each pair must appear among the methods patched under the plugin's GUID; only
                // the name is matched, so overloads aren't told apart here.
                foreach (var (type, name) in new[] {
                    (typeof(ZNetScene), "Awake"), (typeof(ObjectDB), "Awake"), (typeof(ObjectDB), "CopyOtherDB"),
                    (typeof(Player), "OnSpawned"), (typeof(Hud), "Awake"), (typeof(Player), "SetMouseLook"),
                    (typeof(Hud), "InRadial"), (typeof(Humanoid), "IsBlocking"), (typeof(Humanoid), "StartAttack"),
                    (typeof(Player), "Update"), (typeof(Game), "OnDestroy"), (typeof(GameCamera), "UpdateCamera"),
                    (typeof(Player), "Awake"), (typeof(SeedBed.Functions.Germination), "GetGerminationTime"),
                    (typeof(SeedBed.Functions.Germination), "RPC_Tap"), (typeof(SeedBed.Functions.Germination), "RPC_AddItem") })
                {
                    Assert.Contains(patched, m => m.DeclaringType == type && m.Name == name);
                }
                // Exactly two GetTooltip overloads of ItemData carry the plugin's patches.
                Assert.Equal(2, patched.Count(m => m.DeclaringType == typeof(ItemDrop.ItemData) && m.Name == "GetTooltip"));

                Object.Destroy(Example.GameHost.Plugin.gameObject);
                // One frame lets the destroy take effect before the patch list is read again.
                Engine.Step();
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(RunescapeMagicPlugin.PluginGUID));
            }
        }
    }
}
