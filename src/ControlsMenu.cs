/*
 * Adds two rows for the mod's own input actions to the game's Controls menu by cloning an existing
 * rebinding row. Notice queues RebindActionUI instances bound to the template action as they are
 * enabled. ProcessPending later finds the row and column around each one, clones the row once per
 * mod action, points every RebindActionUI in a clone at the mod's action and binding IDs, relabels
 * it and links the clones into explicit navigation. Labels maps each cloned UI to its label so
 * DecorateBinding and language changes can rewrite the text. Init must run first; until then
 * nothing is queued or decorated.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Samples.RebindUI;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace SkinCollection
{
    /// <summary>
    /// Marker added to each injected clone. Source is the template row it was copied from; it is
    /// used to skip clones and to detect rows that were already injected.
    /// </summary>
    public class SkinCollectionRow : MonoBehaviour
    {
        public Transform Source;
    }

    public static class ControlsMenu
    {
        /// <summary>
        /// Name of the game action whose Controls row serves as the template for cloning.
        /// </summary>
        private const string TemplateAction = "PlayerTab";

        /// <summary>
        /// Private fields of RebindActionUI, read to learn a UI's action and written to retarget
        /// cloned rows.
        /// </summary>
        private static readonly FieldInfo ActionField = AccessTools.Field(typeof(RebindActionUI), "m_Action");
        private static readonly FieldInfo BindingIdField = AccessTools.Field(typeof(RebindActionUI), "m_BindingId");
        /// <summary>
        /// Filled from OnEnable and drained by ProcessPending; being a set, it absorbs repeated
        /// enables of the same UI.
        /// </summary>
        private static readonly HashSet<RebindActionUI> Pending = new HashSet<RebindActionUI>();
        /// <summary>
        /// Maps a cloned UI to its label and the Strings key for that label; entries for destroyed
        /// UIs are pruned on language change.
        /// </summary>
        private static readonly Dictionary<RebindActionUI, (TextMeshProUGUI Label, string Key)> Labels =
            new Dictionary<RebindActionUI, (TextMeshProUGUI, string)>();

        private static ModInput _input;
        private static bool _loggedLayout;

        public static void Init(ModInput input)
        {
            _input = input;
            Strings.LanguageChanged += OnLanguageChanged;
        }

        public static void Notice(RebindActionUI ui)
        {
            // Queues a UI only after Init has run and only if it is bound to the template action.
            if (_input != null && ActionName(ui) == TemplateAction)
            {
                Pending.Add(ui);
            }
        }

        public static void ProcessPending()
        {
            if (Pending.Count == 0) return;

            // The set is copied and cleared before the loop because instantiating clones enables
            // new RebindActionUI components, whose OnEnable calls Notice and adds to Pending while
            // the loop runs.
            List<RebindActionUI> pending = Pending.ToList();
            Pending.Clear();

            foreach (RebindActionUI ui in pending)
            {
                try
                {
                    // Checked again because the UI may have been destroyed or retargeted since it
                    // was queued; Unity's == treats destroyed objects as null.
                    if (ui == null || ActionName(ui) != TemplateAction) continue;
                    // A UI inside an injected clone is never used as a template.
                    if (ui.GetComponentInParent<SkinCollectionRow>(true) != null) continue;

                    Transform row = FindRow(ui.transform);
                    // A row without a parent has no column to insert into.
                    if (row.parent == null) continue;
                    Transform column = FindTargetColumn(row);
                    if (AlreadyInjected(row)) continue;
                    Inject(row, column);
                }
                catch (System.Exception e)
                {
                    // A failure is logged, and the remaining queued UIs are still processed.
                    Plugin.Log.LogError($"Could not add Skin Collection rows to the Controls menu: {e}");
                }
            }
        }

        /// <summary>
        /// Walks up until the parent also holds a RebindActionUI bound to another action (an
        /// unresolvable action counts as another). The transform reached is the largest ancestor
        /// holding only template bindings. If no such parent exists, the root is returned.
        /// </summary>
        private static Transform FindRow(Transform t)
        {
            while (t.parent != null)
            {
                bool isRow = t.parent.GetComponentsInChildren<RebindActionUI>(true).Any(u => ActionName(u) != TemplateAction);
                if (isRow) break;
                t = t.parent;
            }
            return t;
        }

        /// <summary>
        /// Keeps the row's own column unless a sibling with a LayoutGroup holds fewer rows. For
        /// example, if the own column has 6 rows and its siblings have 5 and 0, the 5-row sibling
        /// wins. Empty siblings are never chosen, and on a tie the earlier pick stays.
        /// </summary>
        private static Transform FindTargetColumn(Transform row)
        {
            Transform column = row.parent;
            if (column.parent == null) return column;

            Transform final = column;
            int finalRows = RowCount(column);

            foreach (Transform sibling in column.parent)
            {
                if (sibling == column || sibling.GetComponent<LayoutGroup>() == null) continue;
                int count = RowCount(sibling);
                if (count > 0 && count < finalRows)
                {
                    final = sibling;
                    finalRows = count;
                }
            }
            return final;
        }

        /// <summary>
        /// Counts direct children that contain a RebindActionUI, inactive ones included.
        /// </summary>
        private static int RowCount(Transform column)
            => column.Cast<Transform>().Count(c => c.GetComponentInChildren<RebindActionUI>(true) != null);

        /// <summary>
        /// Searches from the grandparent because the clones may sit in a sibling column rather than
        /// in the row's own column.
        /// </summary>
        private static bool AlreadyInjected(Transform row)
        {
            Transform container = row.parent.parent != null ? row.parent.parent : row.parent;
            return container.GetComponentsInChildren<SkinCollectionRow>(true).Any(m => m.Source == row);
        }

        private static void Inject(Transform row, Transform column)
        {
            if (!_loggedLayout)
            {
                _loggedLayout = true;
                LogHierarchy(row);
            }

            // Label is a Strings key, not display text.
            RowSpec[] specs =
            {
                new RowSpec
                {
                    Label = "Title",
                    Action = _input.Open,
                    KeyboardId = ModInput.OpenKeyboardId,
                    ControllerId = ModInput.OpenControllerId
                },
                new RowSpec
                {
                    Label = "ShowUnobtainableRow",
                    Action = _input.ToggleUnobtainable,
                    KeyboardId = ModInput.ToggleKeyboardId,
                    ControllerId = ModInput.ToggleControllerId
                }
            };

            // Clones go after the last row in the target column; if that column has no rows, the
            // template row is the anchor.
            Transform anchor = column.Cast<Transform>().LastOrDefault(c => c.GetComponentInChildren<RebindActionUI>(true) != null) ?? row;

            List<Transform> clones = new List<Transform>();
            // If the anchor lies outside the column, index starts at the last child, so the clones
            // are appended. Example: an anchor at sibling index 4 puts the clones at 5 and 6.
            int index = anchor.parent == column ? anchor.GetSiblingIndex() : column.childCount - 1;

            foreach (RowSpec spec in specs)
            {
                // Instantiating under an active column enables the clone's RebindActionUI
                // components at once, which re-enters Notice.
                GameObject clone = Object.Instantiate(row.gameObject, column, false);
                clone.name = "SkinCollection_" + spec.Action.name;
                clone.transform.SetSiblingIndex(++index);
                clone.AddComponent<SkinCollectionRow>().Source = row;
                Retarget(clone.transform, spec);
                clones.Add(clone.transform);
            }

            ChainNavigation(anchor, clones);

            Plugin.Log.LogInfo($"Added {clones.Count} Skin Collection rows to the Controls menu under '{column.name}'");
        }

        /// <summary>
        /// Repoints each RebindActionUI in a clone and relabels the clone. A UI whose template
        /// binding resolves and matches the controller group gets the controller ID; every other UI
        /// gets the keyboard ID.
        /// </summary>
        private static void Retarget(Transform clone, RowSpec spec)
        {
            HashSet<TextMeshProUGUI> excluded = new HashSet<TextMeshProUGUI>();
            List<Transform> overlays = new List<Transform>();
            TextMeshProUGUI label = null;

            foreach (RebindActionUI ui in clone.GetComponentsInChildren<RebindActionUI>(true))
            {
                InputAction action = null;
                // Must be read before the fields are overwritten, because afterwards the UI
                // resolves to the mod's action.
                bool isController = ui.ResolveActionAndBinding(out action, out int bindingIndex)
                    && InputBinding.MaskByGroup(ModInput.ControllerGroup).Matches(action.bindings[bindingIndex]);

                ActionField.SetValue(ui, InputActionReference.Create(spec.Action));
                BindingIdField.SetValue(ui, (isController ? spec.ControllerId : spec.KeyboardId).ToString());
                ui.UpdateBindingDisplay();

                // Binding texts and rebind prompts are excluded so the fallback search below
                // cannot pick them as the label.
                foreach (TextMeshProUGUI text in new[] { ui.bindingText, ui.rebindPrompt, ui.rebindInfo })
                {
                    if (text != null) excluded.Add(text);
                }
                if (ui.rebindOverlay != null) overlays.Add(ui.rebindOverlay.transform);

                // The label must lie inside the clone; a reference pointing outside it would
                // rename the template row's label.
                if (label == null && ui.actionLabel != null && ui.actionLabel.transform.IsChildOf(clone))
                {
                    label = ui.actionLabel;
                }
            }

            // Fallback: the first text in the clone that is neither excluded nor inside a rebind
            // overlay.
            if (label == null)
            {
                label = clone.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(
                    t => !excluded.Contains(t) && !overlays.Any(o => t.transform.IsChildOf(o)));
            }
            if (label == null)
            {
                Plugin.Log.LogWarning("No label found in the cloned Controls row for '" + spec.Label + "'");
                return;
            }

            // Disabled so localisation cannot overwrite the injected text.
            LocalizeStringEvent localization = label.GetComponent<LocalizeStringEvent>();
            if (localization != null) localization.enabled = false;

            label.text = Strings.Get(spec.Label);

            // Registering in Labels and refreshing the display lets the DecorateBinding postfix
            // add the hold tag. The earlier refresh ran before registration and left the label
            // alone.
            foreach (RebindActionUI ui in clone.GetComponentsInChildren<RebindActionUI>(true))
            {
                Labels[ui] = (label, spec.Label);
                ui.UpdateBindingDisplay();
            }
        }

        /// <summary>
        /// For each explicit selectable of the anchor row, chains down through the clones at the
        /// same index. With two clones the order is item, clone 0, clone 1, then the item's old
        /// down target. Because selectables are matched by index, linking is skipped if any clone's
        /// selectable count differs from the anchor's.
        /// </summary>
        private static void ChainNavigation(Transform anchor, List<Transform> clones)
        {
            Selectable[] original = anchor.GetComponentsInChildren<Selectable>(true);
            List<Selectable[]> rows = clones.Select(c => c.GetComponentsInChildren<Selectable>(true)).ToList();

            for (int i = 0; i < original.Length; i++)
            {
                Selectable item = original[i];
                if (item.navigation.mode != Navigation.Mode.Explicit) continue;
                if (rows.Any(c => c.Length != original.Length)) continue;

                Selectable below = item.navigation.selectOnDown;
                Selectable prev = item;

                for (int r = 0; r < rows.Count; r++)
                {
                    Selectable cur = rows[r][i];

                    Navigation nav = cur.navigation;
                    nav.mode = Navigation.Mode.Explicit;
                    nav.selectOnUp = prev;
                    nav.selectOnDown = (r + 1 < rows.Count) ? rows[r + 1][i] : below;
                    // Left and right targets that lie inside the anchor row map to the same
                    // position in the clone row; targets outside it are kept.
                    nav.selectOnLeft = MapWithinRow(item.navigation.selectOnLeft, original, rows[r]);
                    nav.selectOnRight = MapWithinRow(item.navigation.selectOnRight, original, rows[r]);
                    cur.navigation = nav;

                    // Links the previous element down to this clone; for the first clone this
                    // replaces the item's old down target.
                    Navigation up = prev.navigation;
                    up.selectOnDown = cur;
                    prev.navigation = up;

                    prev = cur;
                }

                // The element below is pointed back up at the last clone only if its up link was
                // the item.
                if (below != null && below.navigation.mode == Navigation.Mode.Explicit && below.navigation.selectOnUp == item)
                {
                    Navigation nav = below.navigation;
                    nav.selectOnUp = prev;
                    below.navigation = nav;
                }
            }
        }

        private static Selectable MapWithinRow(Selectable target, Selectable[] original, Selectable[] clone)
        {
            // Example: a target at index 1 of the anchor row maps to index 1 of the clone row; -1
            // means the target lies outside the row and is returned unchanged.
            int index = System.Array.IndexOf(original, target);
            return index < 0 ? target : clone[index];
        }

        /// <summary>
        /// Runs after every UpdateBindingDisplay and changes only registered clones. The text is
        /// rebuilt from the Strings key each time, so the hold tag appears at most once and
        /// vanishes when the binding stops being a hold.
        /// </summary>
        public static void DecorateBinding(RebindActionUI ui)
        {
            if (_input == null || !Labels.TryGetValue(ui, out var entry) || entry.Label == null) return;

            InputAction action = (ActionField.GetValue(ui) as InputActionReference)?.action;
            // Resolved by binding ID; an unknown ID gives -1 and no tag.
            int binding = action != null ? action.FindBindingById(ui.bindingId) : -1;
            bool hold = binding >= 0 && ModInput.IsHold(action.bindings[binding]);

            string text = Strings.Get(entry.Key);
            entry.Label.text = hold ? $"{text} <size=75%>{Strings.Get("HoldTag")}</size>" : text;
        }

        private static void OnLanguageChanged()
        {
            // Keys are copied because destroyed UIs are removed during the loop.
            foreach (RebindActionUI ui in Labels.Keys.ToList())
            {
                if (ui == null) Labels.Remove(ui);
                else DecorateBinding(ui);
            }
        }

        /// <summary>
        /// Uses Unity's == so a destroyed reference counts as null.
        /// </summary>
        private static string ActionName(RebindActionUI ui)
            => ActionField.GetValue(ui) is InputActionReference reference && reference != null && reference.action != null ? reference.action.name : null;

        private static void LogHierarchy(Transform row)
        {
            var sb = new System.Text.StringBuilder($"Controls row template '{row.name}' (parent '{row.parent.name}'):\n");
            Append(sb, row, 0);
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static void Append(System.Text.StringBuilder sb, Transform t, int depth)
        {
            // Prints depths 0 to 5, six levels in all.
            if (depth > 5) return;
            string components = string.Join(", ", t.GetComponents<Component>().Where(c => c != null && c is not Transform).Select(c => c.GetType().Name));
            sb.Append(' ', depth * 2).Append(t.name).Append(" [").Append(components).Append("]\n");
            foreach (Transform child in t) Append(sb, child, depth + 1);
        }

        /// <summary>
        /// One injected row: the Strings key for its label, the mod action, and the binding IDs
        /// given to keyboard and controller UIs.
        /// </summary>
        private struct RowSpec
        {
            public string Label;
            public InputAction Action;
            public System.Guid KeyboardId;
            public System.Guid ControllerId;
        }
    }
}
