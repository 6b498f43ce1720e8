// Stands in for Unity's Input System package: one binding of an action to a control path.
using System;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public Guid id { get; set; }
        public string path { get; set; }
        public string groups { get; set; }
        /// <summary>Name of the action the binding belongs to.</summary>
        public string action { get; set; }
        public string interactions { get; set; }
        public string overridePath { get; set; }
        public string overrideInteractions { get; set; }
        public string overrideProcessors { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        public string effectivePath => overridePath ?? path;
        public string effectiveInteractions => overrideInteractions ?? interactions;

        internal bool hasOverrides => overridePath != null || overrideInteractions != null || overrideProcessors != null;

        public static InputBinding MaskByGroup(string group)
        {
            return new InputBinding { groups = group };
        }

        /// <summary>
        /// True when every non-null field of this mask matches the binding. Groups match when any
        /// ';'-separated group of the mask is among the binding's.
        /// </summary>
        public bool Matches(InputBinding binding)
        {
            if (id != Guid.Empty && id != binding.id) return false;
            if (path != null && !Same(path, binding.path) && !Same(path, binding.effectivePath)) return false;
            if (action != null && !Same(action, binding.action)) return false;
            if (groups != null)
            {
                string[] have = Split(binding.groups);
                bool any = false;
                foreach (string g in Split(groups))
                {
                    if (Array.Exists(have, h => Same(h, g))) any = true;
                }
                if (!any) return false;
            }
            return true;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static string[] Split(string list)
        {
            return Array.ConvertAll((list ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), g => g.Trim());
        }

        public override string ToString() => $"{action}:{effectivePath}";
    }
}
