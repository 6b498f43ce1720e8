/*
 * Harmony postfixes that feed RebindActionUI into ControlsMenu: every enabled UI is offered to
 * Notice, and every binding display refresh is followed by DecorateBinding.
 */
using HarmonyLib;
using UnityEngine.InputSystem.Samples.RebindUI;

namespace SkinCollection
{
    [HarmonyPatch(typeof(RebindActionUI), "OnEnable")]
    internal static class RebindActionUIOnEnablePatch
    {
        private static void Postfix(RebindActionUI __instance) => ControlsMenu.Notice(__instance);
    }

    [HarmonyPatch(typeof(RebindActionUI), "UpdateBindingDisplay")]
    internal static class RebindActionUIUpdateBindingDisplayPatch
    {
        private static void Postfix(RebindActionUI __instance) => ControlsMenu.DecorateBinding(__instance);
    }
}
