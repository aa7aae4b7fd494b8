/*
 * Hooks the game's HUD and player through Harmony so a spell radial menu can sit on the HUD. Once
 * the HUD wakes, the menu and mode plate are built under its root object. While the menu is
 * visible, mouse look is skipped and the HUD reports being in a radial.
 */
using HarmonyLib;
using UnityEngine;

namespace RunescapeMagicValheim
{
    [HarmonyPatch]
    public static class RadialMenuHudPatches
    {
        // Initializes the Radial Menu
        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        public static void OnHudAwakePostfix(Hud __instance)
        {
            // As a postfix, this runs after Hud's own Awake, so the HUD root is set up before the
            // menu attaches to it.
            SpellRadialMenu.Init(__instance.m_rootObject.transform);
            TopModePlateUI.Init(__instance.m_rootObject.transform);
        }

        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        [HarmonyPrefix]
        public static bool OnSetMouseLookPrefix()
        {
            // Disable mouse look if radial menu is visible
            // Returning false skips original logic
            return !SpellRadialMenu.IsVisible;
        }

        [HarmonyPatch(typeof(Hud), "InRadial")]
        [HarmonyPostfix]
        public static void OnHudInRadialPostfix(ref bool __result)
        {
            // The result is only forced to true, never to false, so the game's own radial state
            // still counts when the menu is hidden.
            if (SpellRadialMenu.IsVisible)
            {
                __result = true;
            }
        }
    }
}
