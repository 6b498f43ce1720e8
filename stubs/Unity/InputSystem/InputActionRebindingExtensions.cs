// Stands in for Unity's Input System package: binding overrides, their JSON form and display strings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        // Field names are the JSON keys.
        [DataContract]
        private sealed class OverrideList
        {
            [DataMember] public List<OverrideEntry> bindings = new List<OverrideEntry>();
        }

        [DataContract]
        private sealed class OverrideEntry
        {
            [DataMember] public string action, id, path, interactions, processors;
        }

        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(OverrideList));

        /// <summary>Sets all three overrides from the given binding; a null value clears that override.</summary>
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding bindingOverride)
        {
            CheckIndex(action, bindingIndex);
            action.SetOverrides(bindingIndex, bindingOverride.overridePath, bindingOverride.overrideInteractions, bindingOverride.overrideProcessors);
            InputSystem.RaiseChange(action, InputActionChange.BoundControlsChanged);
        }

        /// <summary>{"bindings":[{"action","id","interactions","path","processors"}, ...]} for every binding with an override.</summary>
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            OverrideList list = new OverrideList();
            foreach (InputAction action in asset)
            {
                foreach (InputBinding binding in action._bindings.Where(b => b.hasOverrides))
                {
                    list.bindings.Add(new OverrideEntry
                    {
                        action = action.ToString(),
                        id = binding.id.ToString(),
                        path = binding.overridePath,
                        interactions = binding.overrideInteractions,
                        processors = binding.overrideProcessors
                    });
                }
            }
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.WriteObject(stream, list);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Applies overrides saved by SaveBindingOverridesAsJson, matched by binding id; entries
        /// whose id is not in the asset are skipped. Malformed text throws before anything changes.
        /// </summary>
        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            OverrideList list;
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                list = (OverrideList)Serializer.ReadObject(stream);
            }
            if (list == null) throw new FormatException("Binding overrides JSON holds no object");
            List<OverrideEntry> entries = list.bindings ?? new List<OverrideEntry>();
            Guid[] ids = entries.Select(e => Guid.Parse(e?.id ?? "")).ToArray();

            if (removeExisting) ClearOverrides(asset);
            foreach (InputAction action in asset)
            {
                for (int i = 0; i < action._bindings.Count; i++)
                {
                    int at = Array.LastIndexOf(ids, action._bindings[i].id);
                    if (at >= 0) action.SetOverrides(i, entries[at].path, entries[at].interactions, entries[at].processors);
                }
            }
            InputSystem.RaiseChange(asset, InputActionChange.BoundControlsChanged);
        }

        /// <summary>The display strings of all bindings' effective paths, empty ones left out, joined by " | ".</summary>
        public static string GetBindingDisplayString(this InputAction action)
        {
            return string.Join(" | ", action._bindings
                .Select(b => InputControlPath.ToHumanReadableString(b.effectivePath))
                .Where(s => s.Length > 0));
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            CheckIndex(action, bindingIndex);
            return InputControlPath.ToHumanReadableString(action._bindings[bindingIndex].effectivePath);
        }

        private static void ClearOverrides(InputActionAsset asset)
        {
            foreach (InputAction action in asset)
            {
                for (int i = 0; i < action._bindings.Count; i++) action.SetOverrides(i, null, null, null);
            }
        }

        private static void CheckIndex(InputAction action, int bindingIndex)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (bindingIndex < 0 || bindingIndex >= action._bindings.Count) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
        }
    }

    public static class InputControlPath
    {
        /// <summary>
        /// "&lt;Keyboard&gt;/k" → "K", "&lt;Gamepad&gt;/dpad/up" → "D-Pad Up", "&lt;Keyboard&gt;/leftShift" → "Left Shift":
        /// the segments after the device, each capitalised with camel case split; only the device
        /// when nothing follows it.
        /// </summary>
        public static string ToHumanReadableString(string path)
        {
            // Unity looks up display names in the device layouts; this stub builds the text from
            // the path's segments alone.
            if (string.IsNullOrEmpty(path)) return "";
            string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            IEnumerable<string> shown = segments.Length > 1 ? segments.Skip(1) : segments;
            return string.Join(" ", shown.Select(Word).Where(w => w.Length > 0));
        }

        private static string Word(string segment)
        {
            segment = segment.Trim('<', '>', '{', '}', '*');
            if (string.Equals(segment, "dpad", StringComparison.OrdinalIgnoreCase)) return "D-Pad";
            StringBuilder word = new StringBuilder();
            for (int i = 0; i < segment.Length; i++)
            {
                char c = segment[i];
                if (i == 0) c = char.ToUpperInvariant(c);
                else if (char.IsUpper(c) && char.IsLower(segment[i - 1])) word.Append(' ');
                word.Append(c);
            }
            return word.ToString();
        }
    }
}
