// Stands in for Unity's Input System package: the static hub that takes control presses and performs actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The host presses and releases controls by path ("&lt;Keyboard&gt;/k"). Each enabled action
    /// with a binding on that path is performed as the binding's interactions say: none on press,
    /// hold(duration=D) in Update once held D seconds, tap(duration=D) on a release within D
    /// seconds (D defaults to 0.5).
    /// </summary>
    public static class InputSystem
    {
        private sealed class Pending
        {
            public InputAction Action;
            public Guid BindingId;
            public string Path;
            public bool Hold;
            public float Duration;
            public float Start;
        }

        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        private static readonly HashSet<string> Pressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Pending> Waiting = new List<Pending>();
        private static readonly Regex Duration = new Regex(@"duration\s*=\s*([0-9]*\.?[0-9]+)", RegexOptions.IgnoreCase);

        /// <summary>Raised with an action, a map or an asset as the sender.</summary>
        public static event Action<object, InputActionChange> onActionChange;

        internal static void RaiseChange(object sender, InputActionChange change) => onActionChange?.Invoke(sender, change);

        public static void Press(string controlPath)
        {
            if (string.IsNullOrEmpty(controlPath) || !Pressed.Add(controlPath)) return;

            foreach (InputAction action in Enabled.ToArray())
            {
                InputBinding? binding = Find(action, controlPath);
                if (binding == null) continue;

                string interactions = binding.Value.effectiveInteractions ?? "";
                bool hold = interactions.IndexOf("hold", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!hold && interactions.IndexOf("tap", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    action.Perform();
                    continue;
                }
                Match duration = Duration.Match(interactions);
                Waiting.Add(new Pending
                {
                    Action = action,
                    BindingId = binding.Value.id,
                    Path = controlPath,
                    Hold = hold,
                    Duration = duration.Success ? float.Parse(duration.Groups[1].Value, CultureInfo.InvariantCulture) : 0.5f,
                    Start = Time.unscaledTime
                });
            }
        }

        /// <summary>Performs taps released in time; drops the control's unfinished holds.</summary>
        public static void Release(string controlPath)
        {
            if (controlPath == null || !Pressed.Remove(controlPath)) return;

            foreach (Pending pending in Waiting.ToArray())
            {
                if (!string.Equals(pending.Path, controlPath, StringComparison.OrdinalIgnoreCase)) continue;
                Waiting.Remove(pending);
                if (!pending.Hold && Time.unscaledTime - pending.Start < pending.Duration) Perform(pending);
            }
        }

        /// <summary>Called by the frame loop once per frame; performs holds that have lasted long enough.</summary>
        public static void Update()
        {
            foreach (Pending pending in Waiting.ToArray())
            {
                // The small allowance keeps float steps (60 frames of 1/60 s) from delaying a hold by a frame.
                if (!pending.Hold || Time.unscaledTime - pending.Start < pending.Duration - 1e-4f) continue;
                // Once per press; the next press starts a new hold.
                Waiting.Remove(pending);
                Perform(pending);
            }
        }

        private static InputBinding? Find(InputAction action, string controlPath)
        {
            foreach (InputBinding binding in action._bindings)
            {
                if (string.Equals(binding.effectivePath, controlPath, StringComparison.OrdinalIgnoreCase)) return binding;
            }
            return null;
        }

        /// <summary>Only while the same binding is still on the control.</summary>
        private static void Perform(Pending pending)
        {
            if (Find(pending.Action, pending.Path)?.id == pending.BindingId) pending.Action.Perform();
        }
    }
}
