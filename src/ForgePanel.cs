using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Цепляет «Кузню» к HUD в Hud.Awake.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "Awake")]
    internal static class HudAwakePatch
    {
        private static void Postfix(Hud __instance)
        {
            ForgePanel.Attach(__instance.gameObject);
        }
    }

    // Пока «Кузня» открыта, ввод игрока подавляется.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class TakeInputPatch
    {
        /// <summary>
        /// TakeInput returning false blocks movement and actions while the forge is open, whatever
        /// the vanilla result was.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (ForgePanel.IsOpen)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class ControllerInputPatch
    {
        private static void Postfix(PlayerController __instance, bool look, ref bool __result)
        {
            if (ForgePanel.IsOpen)
                __result = false;
        }
    }

    // Пока «Кузня» открыта, курсор свободен.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MouseCapturePatch
    {
        private static void Postfix()
        {
            if (!ForgePanel.IsOpen)
                return;
            // Runs after the camera's own capture, so the cursor stays unlocked and visible while
            // the panel is open.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
