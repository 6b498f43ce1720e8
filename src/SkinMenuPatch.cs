/*
 * While the skin menu is open, Harmony prefixes take over two game inputs: page scrolling goes to
 * the skin menu, and the thinking input switches it to the journal unless the game is paused.
 */
using HarmonyLib;

namespace SkinCollection
{
    [HarmonyPatch(typeof(PlayerUI), "ScrollThinkingPage")]
    internal static class ScrollThinkingPagePatch
    {
        /// <summary>
        /// Returning false skips the game's method; when the menu is closed, true lets it run as
        /// usual.
        /// </summary>
        private static bool Prefix(int input)
        {
            if (!SkinMenu.IsOpen || SkinMenu.Instance == null) return true;

            SkinMenu.Instance.Scroll(input);
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerThinking), "ThinkingInput")]
    internal static class ThinkingInputPatch
    {
        private static bool Prefix()
        {
            if (!SkinMenu.IsOpen || SkinMenu.Instance == null || PauseManager.IsPaused) return true;

            SkinMenu.Instance.SwitchToJournal();
            return false;
        }
    }
}
