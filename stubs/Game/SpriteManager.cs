// Stands in for the game's SpriteManager: the name of the key or button sprite shown for an action.
using UnityEngine.InputSystem;

public static class SpriteManager
{
    /// <summary>
    /// The display name ("K", "Select") of the action's first binding in the current control
    /// scheme; null when the action has none there.
    /// </summary>
    public static string InputToSpriteName(InputAction action)
    {
        string scheme = GameInfo.Input != null ? GameInfo.Input.currentControlScheme : null;
        InputBinding mask = InputBinding.MaskByGroup(scheme);
        foreach (InputBinding binding in action.bindings)
        {
            if (binding.isComposite || !mask.Matches(binding)) continue;
            string name = InputControlPath.ToHumanReadableString(binding.effectivePath);
            return name.Length > 0 ? name : null;
        }
        return null;
    }
}
