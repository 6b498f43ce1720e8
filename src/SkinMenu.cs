using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;

// The menu reuses the game's Journal layout. Its state lives in PlayerUI's ThinkingUI: a CanvasGroup
// with RawImages, a camera that renders the 3D models to a RenderTexture, and some JournalSlots.
//
// The menu uses its own copies: a clone of the canvas, a clone of its camera rendering to its own
// RenderTexture, and the slots inside the cloned canvas, whose mesh filters are pointed at the
// cloned camera's. The vanilla Journal is only hidden while the menu opens over it.

namespace SkinCollection
{
    public class SkinMenu : MonoBehaviour
    {
        public static SkinMenu Instance { get; private set; }
        public static bool IsOpen { get; private set; }

        private const float FadeTime = 0.5f;

        private static readonly FieldInfo PlayerUIInstanceField = AccessTools.Field(typeof(PlayerUI), "_instance");
        private static readonly FieldInfo ThinkingUIField = AccessTools.Field(typeof(PlayerUI), "_thinkingUI");
        private static readonly MethodInfo IsThinkingSetter = AccessTools.PropertySetter(typeof(PlayerThinking), "IsThinking");
        private static readonly FieldInfo ItemSlotsField = AccessTools.Field(typeof(PlayerInventory), "_itemSlots");
        private static readonly FieldInfo InventorySlotRendererField = AccessTools.Field(typeof(InventorySlot), "_renderer");
        private static readonly FieldInfo BoatSkinRendererField = AccessTools.Field(typeof(Boat), "_skinRenderer");
        private static readonly FieldInfo ShaderManagerInstanceField = AccessTools.Field(typeof(ShaderManager), "_instance");

        // ThinkingUI's private fade value of the Journal; set when the Journal is hidden under the
        // menu or switched to from it.
        private static readonly FieldInfo ThinkingAlphaField = AccessTools.Field(typeof(ThinkingUI), "_thinkingAlpha");
        // PlayerThinking.OnThinking, raised by hand when switching to the Journal.
        private static readonly FieldInfo OnThinkingField = AccessTools.Field(typeof(PlayerThinking), "OnThinking");

        /// <summary>
        /// Every page of a group shares that group's Visible list; Start is this page's first index
        /// into it.
        /// </summary>
        private class Page
        {
            public SkinGroup Group;
            public List<SkinEntry> Visible;
            public int Start;
            public int PageInGroup;
            public int PagesInGroup;
        }

        // A slot with the entry currently displayed in it. The parts change between entries, group
        // labels and pages, so they are tracked to reset them in FillSlot.
        private class SlotView
        {
            public JournalSlot Slot;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Worth;
            public TextMeshProUGUI Bait;
            public MeshFilter Filter;
            public Renderer Renderer;
            public RawImage Image;
            public DripText Drip;
            public Material BaseMaterial;   // the base material currently assigned, if any
        }

        private struct SkinSource
        {
            public Mesh Mesh;
            public Vector3 Pos;
            public Vector3 Rot;
            public float Scale;
            public SkinPreset Preset;
        }

        public ModInput Input;
        // When true, skins which can no longer be unlocked are included.
        public ConfigEntry<bool> ShowUnobtainable;
        // When true, skins which haven't been obtained are shown as a flat silhouette instead of
        // as a dim version of their color.
        public bool MissingAsSilhouette = true;

        private ThinkingUI _sourceUI;
        private GameObject _canvasRoot;
        private GameObject _cameraRoot;
        private CanvasGroup _canvas;
        private CanvasGroup _holder;
        private Camera _camera;
        private RenderTexture _texture;
        private float _slotAnimDelay = 0.1f;
        private TextMeshProUGUI _progressText;
        private TextMeshProUGUI _totalText;
        private TextMeshProUGUI _pageText;
        private TextMeshProUGUI _closeText;
        private TextMeshProUGUI _toggleText;
        private TextMeshProUGUI _titleText;

        private readonly List<SlotView> _slots = new List<SlotView>();
        // The smallest a refit label can be, as a fraction of its original size.
        private const float MinFontScale = 0.7f;
        private readonly Dictionary<TextMeshProUGUI, float> _baseFontSizes = new Dictionary<TextMeshProUGUI, float>();
        private bool _buildFailed;   // once building failed, later opens don't retry
        private Material _itemMaterial;
        private Material _boatMaterial;

        private readonly List<Transform> _cloudy = new List<Transform>();
        private AnimationCurve _cloudyCurveX;
        private AnimationCurve _cloudyCurveY;
        private float _animSpeed = 1f;
        private float _offsetStrength = 1f;
        private float _animStrength = 1f;
        private float _animTime;

        private List<SkinGroup> _groups = new List<SkinGroup>();
        private List<Page> _pages = new List<Page>();
        private int _curPage;
        private int _ownedTotal;
        private int _skinTotal;
        private float _alpha;       // the menu's fade progress
        private Coroutine _showRoutine;

        private void Awake()
        {
            Instance = this;
            Strings.LanguageChanged += OnLanguageChanged;
        }

        private void OnDestroy()
        {
            // Only cleared when this is still the registered instance, so a newer one is kept.
            if (Instance == this)
                Instance = null;
            Strings.LanguageChanged -= OnLanguageChanged;
            DestroyClones();
        }

        private void OnLanguageChanged()
        {
            if (_titleText != null)
                SetText(_titleText, Strings.Get("Title"));
            if (IsOpen)
            {
                UpdateCloseText();
                _groups = SkinCatalog.Build();
                BuildPages();
                ShowPage();           // rebuilds the group names, pages and the toggle
            }
        }

        public void Toggle()
        {
            if (IsTextFieldFocused())
                return;     // the key is being typed somewhere
            if (IsOpen)
                Close();
            else
                Open();
        }

        public static bool CanUse()
        {
            if (Player.LocalPlayer == null || MainMenuManager.IsInMenu || PauseManager.IsPaused
                || ChatManager.IsTyping)
                return false;
            // Pressing the hotkey while typing a line somewhere is left to the game.
            if (IsTextFieldFocused())
                return false;
            if (PlayerUI.UIDisabled || EndGameUI.IsShowingEndGame || EndGameEffects.IsShowingEndGame)
                return false;
            if (LoadingManager.IsLoadingIn || IslandManager.IsLoading || SelfDrivingBoat.IsDriving)
                return false;
            return true;
        }

        public static bool IsTextFieldFocused()
        {
            GameObject current = EventSystem.current?.currentSelectedGameObject;
            if (current == null)
                return false;
            TMP_InputField tmp = current.GetComponent<TMP_InputField>();
            if (tmp != null && tmp.isFocused)
                return true;
            InputField legacy = current.GetComponent<InputField>();
            return legacy != null && legacy.isFocused;
        }

        private void Open()
        {
            if (!CanUse())
                return;
            // Read before any state changes, to choose between hiding the open Journal and
            // entering the thinking mode.
            bool alreadyThinking = PlayerThinking.IsThinking;
            if (!EnsureBuilt())
                return;
            _groups = SkinCatalog.Build();
            // An empty catalog is not opened, since ShowPage would index an empty page list.
            if (_groups.Count == 0)
            {
                Plugin.Log.LogWarning("No skinnable items found; not opening the menu");
                return;
            }
            BuildPages();
            IsOpen = true;
            if (alreadyThinking)
            {
                // Already in the Journal mode: the Journal is hidden at once and the menu shown fully.
                HideJournalInstantly();
                _alpha = 1f;
                _holder.alpha = 1f;
                ShaderManager.SetThinkingAlpha(1f);
            }
            else
            {
                // Not in it: the thinking mode is entered by hand, with the cursor shown and the
                // other canvases hidden. Close reverses this.
                IsThinkingSetter.Invoke(null, new object[] { true });
                PlayerCamera.ToggleMouse(true);
                PlayerUI.ToggleMainCanvas(false);
                PlayerUI.ToggleFXCanvas(false);
                PlayerUI.ToggleBossCanvas(false);
            }
            _canvasRoot.SetActive(true);
            _cameraRoot.SetActive(true);
            _canvas.alpha = 1f;  // the menu's own canvas is not faded; its holder is
            UpdateCloseText();
            ShowPage();
            SkinHint.Instance?.Complete();
        }

        // Switches from this menu to the Journal without leaving the thinking mode.

        public void SwitchToJournal()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            if (_showRoutine != null)
                StopCoroutine(_showRoutine);
            _showRoutine = null;
            _alpha = 0f;
            _holder.alpha = 0f;
            _canvas.alpha = 0f;
            _canvasRoot.SetActive(false);
            _cameraRoot.SetActive(false);
            // The Journal is shown at full opacity at once, since the menu's fade was cut to 0
            // above.
            ThinkingAlphaField?.SetValue(_sourceUI, 1f);
            PlayerUI.OnToggleThinking();
            // A failing handler is logged, so the switch still completes and the menu stays
            // closed.
            try
            {
                (OnThinkingField?.GetValue(null) as Action)?.Invoke();  // PlayerThinking.OnThinking
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("PlayerThinking.OnThinking handler failed: " + e);
            }
        }

        // Hides the vanilla Journal at once when the menu opens over it.

        private void HideJournalInstantly()
        {
            CanvasGroup canvas = Get<CanvasGroup>(_sourceUI, "_thinkingCanvas");
            CanvasGroup holder = Get<CanvasGroup>(_sourceUI, "_thinkingHolderGroup");
            if (canvas != null)
            {
                LeanTween.cancel(canvas.gameObject);
                canvas.alpha = 0f;
            }
            if (holder != null)
                holder.alpha = 0f;
            ThinkingAlphaField?.SetValue(_sourceUI, 0f);
        }

        private bool ShowingUnobtainable => ShowUnobtainable != null && ShowUnobtainable.Value;

        public void ToggleUnobtainable()
        {
            if (!IsOpen || ShowUnobtainable == null || IsTextFieldFocused())
                return;
            ShowUnobtainable.Value = !ShowUnobtainable.Value;
            BuildPages();
            ShowPage();
        }

        private void UpdateToggleText()
        {
            if (_toggleText == null)
                return;
            // With no input set, the key is empty. TrimEnd drops any whitespace this leaves at the
            // end of the text.
            string key = Input != null ? ModInput.Display(Input.ToggleUnobtainable) : "";
            SetText(_toggleText, Strings.Get(ShowingUnobtainable ? "HideUnobtainable" : "ShowUnobtainable",
                key).TrimEnd());
        }

        // The prompt to close the menu names this mod's open key when no controller is used;
        // otherwise, or when that key has no display name, the key of the game's Pause action.

        private void UpdateCloseText()
        {
            if (_closeText == null)
                return;
            // Controller players get the Pause action's binding, since this mod's open key would
            // be a keyboard one.
            bool controller = GameInfo.Input != null && GameInfo.Input.currentControlScheme == ModInput.ControllerGroup;
            string key = Input != null && !controller ? ModInput.Display(Input.Open) : "";
            if (string.IsNullOrEmpty(key))
            {
                InputAction pause = GameInfo.Input != null ? GameInfo.Input.actions.FindAction("Pause") : null;
                key = pause != null ? ModInput.Display(pause) : "";
            }
            string localized = null;
            try
            {
                // A localization failure is ignored and falls back to the English "Close" plus the
                // key.
                localized = LocalizationManager.CloseLocalized?.GetLocalizedString(key);
            }
            catch (Exception)
            {
            }
            SetText(_closeText, string.IsNullOrEmpty(localized) ? "Close " + key : localized);
        }

        private void Close()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            if (_cameraRoot != null)
                _cameraRoot.SetActive(false);
            // Leaves the thinking mode the same way Open entered it.
            if (PlayerThinking.IsThinking)
            {
                IsThinkingSetter.Invoke(null, new object[] { false });
                PlayerCamera.ToggleMouse(false);
                PlayerUI.ToggleMainCanvas(true);
                PlayerUI.ToggleFXCanvas(true);
                PlayerUI.ToggleBossCanvas(true);
            }
        }

        public void Scroll(int direction)
        {
            if (!IsOpen || _pages.Count == 0)
                return;
            // Wraps in both directions by adding the page count before the modulo. With 3 pages,
            // going back from page 0 gives (0 - 1 + 3) % 3 = 2, the last page. This only holds for
            // a direction no lower than minus the page count; the buttons and inputs shown pass -1
            // or 1.
            _curPage = (_curPage + direction + _pages.Count) % _pages.Count;
            ShowPage();
        }

        private void Update()
        {
            if (IsOpen && !PlayerThinking.IsThinking)
                Close();      // the Journal mode was left while the menu was open
            // Skipped while paused, so opening the pause menu doesn't close this one.
            if (IsOpen && !PauseManager.IsPaused && !CanUse())
                Close();
            // The clones were destroyed with their scene. The menu is marked closed directly,
            // without Close, so nothing tries to leave the thinking mode through missing objects.
            if (_canvasRoot == null)
            {
                IsOpen = false;
                return;
            }
            if (IsOpen)
                CloudyAnimations();      // the clouds animate while the menu is on screen
            float target = IsOpen ? 1f : 0f;
            if (!Mathf.Approximately(_alpha, target))
            {
                // Unscaled time, so the fade runs while the game is paused or time is scaled. A
                // full fade takes FadeTime (0.5 s) whatever the frame rate.
                _alpha = Mathf.MoveTowards(_alpha, target, Time.unscaledDeltaTime / FadeTime);
                // Eases in on opening and out on closing.
                float holderAlpha = IsOpen
                    ? Mathf.Sin(_alpha * Mathf.PI / 2f)
                    : 1f - Mathf.Cos(_alpha * Mathf.PI / 2f);
                _holder.alpha = holderAlpha;
                // While closing with the thinking mode still on, the Journal owns the shader's
                // thinking alpha, so this fade doesn't touch it.
                if (IsOpen || !PlayerThinking.IsThinking)
                    ShaderManager.SetThinkingAlpha(holderAlpha);
                if (!IsOpen && _alpha <= 0f)
                {
                    _canvas.alpha = 0f;   // the menu's canvas is never faded by itself, only shown and hidden
                    _canvasRoot.SetActive(false);
                    _cameraRoot.SetActive(false);
                }
            }
        }

        private void CloudyAnimations()
        {
            if (_cloudyCurveX == null || _cloudyCurveY == null)
                return;
            // Animates the cloned cloud transforms along ThinkingUI's curves; the offset of each
            // cloud is built from its parent's position.
            foreach (Transform t in _cloudy)
            {
                if (t == null)
                    continue;
                Vector3 p = t.parent.position;
                // Clouds whose parents sit at different x + y start at different points of the
                // same curves. Repeat keeps the cycle in [0, 1).
                float cycle = Mathf.Repeat(_animTime + (p.x + p.y) * _offsetStrength, 1f);
                t.localPosition = new Vector3(_cloudyCurveX.Evaluate(cycle), _cloudyCurveY.Evaluate(cycle), 0f) * _animStrength;
            }
            // Scaled time, unlike the fade, so the clouds stop while time is stopped.
            _animTime += Time.deltaTime * _animSpeed;
        }

        private void BuildPages()
        {
            // Keeps the page when the display options change, as long as the group is still there.
            Page previous = _pages.Count > 0 ? _pages[_curPage] : null;
            int perPage = _slots.Count;
            _pages = new List<Page>();
            _ownedTotal = 0;
            _skinTotal = 0;
            foreach (SkinGroup g in _groups)
            {
                _ownedTotal += g.OwnedCount;
                _skinTotal += g.TotalCount;
                List<SkinEntry> visible = ShowingUnobtainable
                    ? g.Skins
                    : g.Skins.Where(s => !s.Unobtainable).ToList();
                // Groups always start on their own page.
                int pages = Mathf.Max(1, Mathf.CeilToInt((float)visible.Count / perPage));
                for (int p = 0; p < pages; p++)
                    _pages.Add(new Page { Group = g, Visible = visible, Start = p * perPage, PageInGroup = p, PagesInGroup = pages });
            }
            _curPage = 0;
            if (previous != null)
            {
                // The old page number within the group is clamped to the group's new page count.
                // If the menu was on page 3 of 3 and the filter leaves 2 pages, it lands on page
                // 2. If the group is gone, it falls back to the first page.
                int same = _pages.FindIndex(p => p.Group.ItemId == previous.Group.ItemId
                    && p.PageInGroup == Mathf.Min(previous.PageInGroup, p.PagesInGroup - 1));
                if (same >= 0)
                    _curPage = same;
            }
        }

        private void ShowPage()
        {
            Page page = _pages[_curPage];
            // This assumes the page list is not empty; Open refuses to open when there are no
            // groups.
            SkinGroup group = page.Group;
            SkinSource source = GetSkinSource(group);
            for (int i = 0; i < _slots.Count; i++)
            {
                int index = page.Start + i;
                // Slots past the end of the visible list get null and are left blank.
                FillSlot(_slots[i], index < page.Visible.Count ? page.Visible[index] : null, group, source);
            }
            RenderSlots();
            string paging = page.PagesInGroup > 1 ? $" ({page.PageInGroup + 1}/{page.PagesInGroup})" : "";
            SetText(_progressText, $"{group.Name}{paging}: {group.OwnedCount} / {group.TotalCount}");
            _progressText.color = group.OwnedCount == group.TotalCount ? GameInfo.OrangeColor : Color.white;
            SetText(_totalText, Strings.Get("TotalSkins", _ownedTotal, _skinTotal));
            _totalText.color = _ownedTotal == _skinTotal ? GameInfo.OrangeColor : Color.white;
            SetText(_pageText, Strings.Get("Page", _curPage + 1, _pages.Count));
            UpdateToggleText();
            // The slots are shown one after another, replayed per page.
            if (_showRoutine != null)
                StopCoroutine(_showRoutine);
            // Restarted on every page so each page replays the slot animation from the first slot.
            _showRoutine = StartCoroutine(ShowSlots());
        }

        private IEnumerator ShowSlots()
        {
            foreach (SlotView view in _slots)
            {
                view.Slot.ShowSlot();
                // Realtime, so the slots keep appearing while the game is paused.
                yield return new WaitForSecondsRealtime(_slotAnimDelay);
            }
            _showRoutine = null;
        }

        // Where a group's meshes come from: the mesh itself plus the transform it is laid out
        // with (the boat's skin mesh values, or an item's inventory ones), and the preset that
        // holds the skins.

        private static SkinSource GetSkinSource(SkinGroup group)
        {
            if (group.IsBoat)
            {
                Boat b = SkinCatalog.FindBoat();
                return new SkinSource { Mesh = b.Mesh, Pos = b.SkinMeshPos, Rot = b.SkinMeshRot, Scale = b.SkinMeshScale, Preset = b.SkinPreset };
            }
            Item item = GameInfo.IDToItem(group.ItemId);
            return new SkinSource { Mesh = item.Mesh, Pos = item.InventoryMeshPos, Rot = item.InventoryMeshRot, Scale = item.InventoryMeshScale, Preset = item.SkinPreset };
        }

        private void FillSlot(SlotView view, SkinEntry entry, SkinGroup group, SkinSource source)
        {
            // Always reset, so slots are reusable between pages (empty slots show nothing).
            view.Slot.SetCreature(null);
            if (view.Drip != null)
                view.Drip.SetDrip(false);
            if (entry == null)
                return;

            view.Name.gameObject.SetActive(true);
            SetText(view.Name, entry.Name);
            view.Name.color = entry.Owned ? Color.white : new Color(1f, 1f, 1f, 0.5f);
            SetText(view.Worth, RarityLabel(entry));
            view.Worth.color = RarityColor(entry);
            if (view.Bait != null)
                SetText(view.Bait, IslandsLabel(entry, group));

            // Skins that haven't been obtained could otherwise look the same as owned ones,
            // since most of them are simple recolors of the same mesh.
            view.Image.color = entry.Owned ? Color.white
                : MissingAsSilhouette ? Color.black
                : new Color(0.35f, 0.35f, 0.35f, 1f);

            view.Filter.mesh = source.Mesh;
            view.Filter.transform.localPosition = source.Pos;
            view.Filter.transform.localEulerAngles = source.Rot;
            view.Filter.transform.localScale = Vector3.one * source.Scale;

            // A skin index past the preset's list leaves the model drawn with whatever material it
            // already had.
            if (view.Renderer == null || source.Preset == null || entry.Index >= source.Preset.Skins.Count)
                return;
            bool boat = group.IsBoat && _boatMaterial != null;
            Material material = boat ? _boatMaterial : _itemMaterial;
            if (material == null)
                return;
            // When the base material changes, a material the slot's renderer got in place of the
            // previous base is destroyed before the new base is assigned.
            if (view.BaseMaterial != material)
            {
                // ApplyItemSkin can leave the renderer with a material other than the base. That
                // replacement belongs to this slot and is destroyed here, but the shared base is
                // never destroyed here.
                if (view.BaseMaterial != null && view.Renderer.sharedMaterial != view.BaseMaterial)
                    Destroy(view.Renderer.sharedMaterial);
                view.Renderer.sharedMaterial = material;
                view.BaseMaterial = material;
            }
            ShaderManager.ApplyItemSkin(source.Preset.Skins[entry.Index], view.Renderer, boat);
        }

        private static string RarityLabel(SkinEntry entry)
        {
            // The first skin of each item is its default one.
            if (entry.Index == 0)
                return Strings.Get("Default");
            if (entry.Unobtainable)
                return Strings.Get("Unobtainable");
            switch (entry.Rarity)
            {
                case Rarity.Common: return Strings.Get("Common");
                case Rarity.Rare: return Strings.Get("Rare");
                case Rarity.Legendary: return Strings.Get("Legendary");
                // An unlisted rarity falls back to its enum name, not a localized string.
                default: return entry.Rarity.ToString();
            }
        }

        private static string IslandsLabel(SkinEntry entry, SkinGroup group)
        {
            if (entry.Index == 0 || entry.Unobtainable || group.Islands.Count == 0)
                return "-";
            string separator = Strings.Get("ListSeparator");
            var parts = new List<string>();
            // Island 0 is listed by its own label after the numbered ones. Islands {2, 5, 0} give
            // the numbered part for 2 and 5, then the BowIsland label, joined by ListSeparator.
            List<int> numbered = group.Islands.Where(i => i != SkinCatalog.BowIsland).ToList();
            if (numbered.Count > 0)
                parts.Add(Strings.Get(numbered.Count == 1 ? "Island" : "Islands", string.Join(separator, numbered)));
            if (group.Islands.Contains(SkinCatalog.BowIsland))
                parts.Add(Strings.Get("BowIsland"));
            return string.Join(separator, parts);
        }

        private static Color RarityColor(SkinEntry entry)
        {
            switch (entry.Rarity)
            {
                case Rarity.Common: return GameInfo.CommonColor;
                case Rarity.Rare: return GameInfo.RareColor;
                case Rarity.Legendary: return GameInfo.LegendaryColor;
                default: return new Color(1f, 1f, 1f, 0.6f);
            }
        }

        // Renders the cloned camera once, with the vanilla slots' models hidden so only the
        // menu's own show; the result stays in the menu's texture after they are restored.
        private void RenderSlots()
        {
            var hidden = new List<Renderer>();
            foreach (JournalSlot slot in Get<List<JournalSlot>>(_sourceUI, "_slots") ?? new List<JournalSlot>())
            {
                MeshFilter filter = Get<MeshFilter>(slot, "_filter");
                Renderer renderer = filter != null ? filter.GetComponent<Renderer>() : null;
                // Only renderers that were enabled are collected, so only they are re-enabled
                // afterwards.
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    hidden.Add(renderer);
                }
            }
            try
            {
                // Drawn once per page and not every frame, since the camera is disabled. The
                // finally block re-enables the vanilla renderers even if Render throws.
                _camera.Render();
            }
            finally
            {
                foreach (Renderer renderer in hidden)
                    renderer.enabled = true;
            }
        }

        // Structure and image hierarchy

        private bool EnsureBuilt()
        {
            if (_canvasRoot != null && _cameraRoot != null)
                return true;
            if (_buildFailed)
                return false;
            // Clears anything left by an earlier partial build before starting over.
            DestroyClones();
            PlayerUI ui = PlayerUIInstanceField.GetValue(null) as PlayerUI;
            _sourceUI = ui != null ? ThinkingUIField.GetValue(ui) as ThinkingUI : null;
            if (_sourceUI == null)
            {
                Plugin.Log.LogWarning("PlayerUI/ThinkingUI not ready yet");
                return false;
            }
            try
            {
                CanvasGroup canvas = Get<CanvasGroup>(_sourceUI, "_thinkingCanvas");
                Camera journalCamera = Get<Camera>(_sourceUI, "_journalCamera");
                if (canvas == null || journalCamera == null)
                    return Fail("ThinkingUI has no _thinkingCanvas or _journalCamera");
                // Cloning such an object would copy ThinkingUI along with it and run a second
                // instance of it.
                if (canvas.GetComponent<ThinkingUI>() != null || journalCamera.GetComponent<ThinkingUI>() != null)
                    return Fail("Journal canvas/camera share a GameObject with ThinkingUI");

                Transform srcCanvasT = canvas.transform;
                // Maps an original transform into the clone with the same relative path.
                Transform InCanvas(Component original)
                    => MapPath(original != null ? original.transform : null, srcCanvasT, _canvasRoot.transform);

                Transform srcCamT = journalCamera.transform;
                // Cloned under the same parent so it keeps the original camera's world placement.
                _cameraRoot = Object.Instantiate(journalCamera.gameObject, srcCamT.parent, false);
                _cameraRoot.name = "SkinCollectionCamera";
                _cameraRoot.SetActive(false);
                _camera = _cameraRoot.GetComponent<Camera>();
                _camera.enabled = false; // only rendered manually, see RenderSlots

                _canvasRoot = Object.Instantiate(canvas.gameObject, srcCanvasT.parent, false);
                _canvasRoot.name = "SkinCollectionCanvas";
                _canvasRoot.SetActive(false);
                // Placed last among its siblings so it draws over the vanilla canvas under the
                // same parent.
                _canvasRoot.transform.SetAsLastSibling();
                _canvas = _canvasRoot.GetComponent<CanvasGroup>();
                // Each lookup gives null when the field is missing or its path has no match in the
                // clone; the check below then fails the build.
                _holder = InCanvas(Get<CanvasGroup>(_sourceUI, "_thinkingHolderGroup"))?.GetComponent<CanvasGroup>();
                _progressText = InCanvas(Get<TextMeshProUGUI>(_sourceUI, "_progressText"))?.GetComponent<TextMeshProUGUI>();
                _totalText = InCanvas(Get<TextMeshProUGUI>(_sourceUI, "_dripProgressText"))?.GetComponent<TextMeshProUGUI>();
                _pageText = InCanvas(Get<TextMeshProUGUI>(_sourceUI, "_dripChanceText"))?.GetComponent<TextMeshProUGUI>();
                _closeText = InCanvas(Get<LocalizeStringEvent>(_sourceUI, "_closeEvent"))?.GetComponent<TextMeshProUGUI>();
                // 0 when the field is missing, so the slots then appear all at once.
                _slotAnimDelay = Get<float>(_sourceUI, "_slotAnimDelay");
                if (_holder == null || _progressText == null || _totalText == null || _pageText == null)
                    return Fail("Journal holder/progress texts are not inside ThinkingCanvas");

                _cloudyCurveX = Get<AnimationCurve>(_sourceUI, "_cloudyCurveX");
                _cloudyCurveY = Get<AnimationCurve>(_sourceUI, "_cloudyCurveY");
                _animSpeed = Get<float>(_sourceUI, "_animSpeed");
                _offsetStrength = Get<float>(_sourceUI, "_offsetStrength");
                _animStrength = Get<float>(_sourceUI, "_animStrength");
                foreach (Transform cloud in Get<List<Transform>>(_sourceUI, "_cloudlyTransforms") ?? new List<Transform>())
                {
                    Transform mapped = MapPath(cloud, srcCanvasT, _canvasRoot.transform);
                    if (mapped != null)
                        _cloudy.Add(mapped);
                }

                FindSkinMaterials();

                foreach (JournalSlot slot in Get<List<JournalSlot>>(_sourceUI, "_slots") ?? new List<JournalSlot>())
                {
                    JournalSlot view = InCanvas(slot)?.GetComponent<JournalSlot>();
                    if (view == null)
                        return Fail("A JournalSlot is not inside ThinkingCanvas");
                    MeshFilter filter = Get<MeshFilter>(slot, "_filter");
                    MeshFilter cloneFilter = MapPath(filter != null ? filter.transform : null, srcCamT, _cameraRoot.transform)?.GetComponent<MeshFilter>();
                    if (cloneFilter == null)
                        return Fail("JournalSlot._filter is not under JournalCamera");
                    // Instantiate only remaps references inside the cloned hierarchy, and the
                    // filter lives under the camera, not the canvas. Without this, the cloned slot
                    // would still drive the vanilla camera's mesh filter.
                    AccessTools.Field(typeof(JournalSlot), "_filter").SetValue(view, cloneFilter);
                    var slotView = new SlotView
                    {
                        Slot = view,
                        Name = Get<TextMeshProUGUI>(view, "_nameText"),
                        Worth = Get<TextMeshProUGUI>(view, "_worthText"),
                        Bait = Get<TextMeshProUGUI>(view, "_baitText"),
                        Filter = cloneFilter,
                        Renderer = cloneFilter.GetComponent<Renderer>(),
                        Image = Get<RawImage>(view, "_image"),
                        Drip = Get<DripText>(view, "_dripText"),
                    };
                    if (slotView.Name == null || slotView.Worth == null || slotView.Image == null
                        || !slotView.Name.transform.IsChildOf(_canvasRoot.transform)
                        || !slotView.Image.transform.IsChildOf(_canvasRoot.transform))
                        return Fail("JournalSlot texts/image are not inside ThinkingCanvas");
                    _slots.Add(slotView);
                }
                // BuildPages divides by the slot count, so an empty list must not count as built.
                if (_slots.Count == 0)
                    return Fail("ThinkingUI has no journal slots");

                // A fresh texture with the source's descriptor, owned by this menu.
                RenderTexture source = journalCamera.targetTexture != null ? journalCamera.targetTexture : GameInfo.JournalTexture;
                // The copied descriptor gives the same size and format, so the cloned RawImages
                // show it without rescaling.
                _texture = new RenderTexture(source.descriptor) { name = "SkinCollectionTexture" };
                _texture.Create();
                _camera.targetTexture = _texture;
                // Includes inactive children. Every image that showed the vanilla texture is
                // pointed at the menu's own, so the two never draw into the same texture.
                foreach (RawImage image in _canvasRoot.GetComponentsInChildren<RawImage>(true))
                    if (image.texture == source)
                        image.texture = _texture;

                SetupStaticTexts();
                SetupArrows();
                CreateToggleButton();

                _canvas.alpha = 0f;
                _holder.alpha = 0f;
                _alpha = 0f;
                Plugin.Log.LogInfo($"Skin menu built ({_slots.Count} slots per page, {_cloudy.Count} cloud parts, "
                    + "item material: " + (_itemMaterial != null ? _itemMaterial.name : "none")
                    + ", boat material: " + (_boatMaterial != null ? _boatMaterial.name : "none") + ")");
                return true;
            }
            catch (Exception e)
            {
                // Any exception during the build also sets _buildFailed, so later opens return
                // false at once.
                return Fail(e.ToString());
            }
        }

        private void SetupStaticTexts()
        {
            // The clones' LocalizeStringEvents are disabled so nothing overwrites our own strings.
            foreach (LocalizeStringEvent localized in _canvasRoot.GetComponentsInChildren<LocalizeStringEvent>(true))
                localized.enabled = false;
            // The title is the text object named ThinkingText.
            _titleText = _canvasRoot.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.name == "ThinkingText");
            if (_titleText != null)
                SetText(_titleText, Strings.Get("Title"));
        }

        private void SetupArrows()
        {
            // Buttons named Prev*/Next* in the clone page through the menu instead.
            foreach (Button button in _canvasRoot.GetComponentsInChildren<Button>(true))
            {
                // The direction is a local in each loop pass, so each listener keeps its own
                // value.
                int direction = button.name.StartsWith("Prev") ? -1 : button.name.StartsWith("Next") ? 1 : 0;
                if (direction == 0)
                    continue;
                // A fresh event drops the listeners copied from the vanilla buttons, so a click
                // pages this menu only.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => Scroll(direction));
            }
        }

        // Adds a button for the unobtainable filter by cloning the close prompt: same font and
        // color, just placed a line above it.

        private void CreateToggleButton()
        {
            if (_closeText == null)
                return;
            GameObject toggle = Object.Instantiate(_closeText.gameObject, _closeText.transform.parent, false);
            toggle.name = "UnobtainableToggle";
            _toggleText = toggle.GetComponent<TextMeshProUGUI>();
            _toggleText.raycastTarget = true;
            RectTransform rt = _toggleText.rectTransform;
            rt.anchoredPosition = rt.anchoredPosition + new Vector2(0, _closeText.rectTransform.rect.height * 1.1f);
            Button button = toggle.AddComponent<Button>();
            button.targetGraphic = _toggleText;
            button.navigation = new Navigation { mode = Navigation.Mode.None }; // keeps the moves on the book's buttons
            button.onClick.AddListener(ToggleUnobtainable);
        }

        private bool Fail(string reason)
        {
            Plugin.Log.LogError("Could not build the skin menu: " + reason);
            if (_sourceUI != null)
            {
                CanvasGroup canvas = Get<CanvasGroup>(_sourceUI, "_thinkingCanvas");
                if (canvas != null)
                    LogHierarchy(canvas.transform);
            }
            DestroyClones();
            _buildFailed = true;
            return false;
        }

        private void DestroyClones()
        {
            if (_canvasRoot != null)
                Destroy(_canvasRoot);
            if (_cameraRoot != null)
                Destroy(_cameraRoot);
            if (_texture != null)
            {
                // Released before Destroy so its GPU memory is freed at once.
                _texture.Release();
                Destroy(_texture);
                _texture = null;
            }
            foreach (SlotView view in _slots)
                if (view.Renderer != null && view.BaseMaterial != null && view.Renderer.sharedMaterial != view.BaseMaterial)
                    Destroy(view.Renderer.sharedMaterial);
            if (_itemMaterial != null)
                Destroy(_itemMaterial);
            if (_boatMaterial != null)
                Destroy(_boatMaterial);
            _canvasRoot = null;
            _cameraRoot = null;
            _texture = null;
            _itemMaterial = null;
            _boatMaterial = null;
            _slots.Clear();
            _cloudy.Clear();
            _baseFontSizes.Clear();
        }

        // Labels are kept the size their text was authored at, and on longer texts shrunk down
        // to what still fits.

        private void SetText(TextMeshProUGUI label, string text)
        {
            if (label == null)
                return;
            if (!_baseFontSizes.TryGetValue(label, out float baseSize))
                _baseFontSizes[label] = baseSize = label.fontSize; // the prefab's size, not this page's
            label.fontSize = baseSize;
            label.text = text;
            if (string.IsNullOrEmpty(text) || label.textWrappingMode == TextWrappingModes.NoWrap)
                return; // text that doesn't wrap is left as it is
            // The TextMeshPro margin is left, top, right, bottom; only the left and right margins
            // reduce the width.
            float width = label.rectTransform.rect.width - label.margin.x - label.margin.z;
            float preferred = label.GetPreferredValues(text).x;
            if (width > 0 && preferred > width)
                label.fontSize = Mathf.Max(baseSize * MinFontScale, baseSize * width / preferred);
        }

        // The clone is found by recording the child indices from the original up to the canvas
        // root and replaying them on the clone.

        private static Transform MapPath(Transform original, Transform originalRoot, Transform cloneRoot)
        {
            if (original == null)
                return null;
            var indices = new List<int>();
            // Returns null when the original is not under originalRoot: the walk reaches the top
            // of the hierarchy without meeting the root.
            for (Transform t = original; t != originalRoot; t = t.parent)
            {
                if (t == null)
                    return null;
                indices.Add(t.GetSiblingIndex());
            }
            Transform current = cloneRoot;
            for (int i = indices.Count - 1; i >= 0; i--)
            {
                // The clone's structure differs from the original, so there is no match.
                if (indices[i] >= current.childCount)
                    return null;
                current = current.GetChild(indices[i]);
            }
            return current;
        }

        // Materials

        // One material for the item models and another for the boat, each a copy of the one an
        // owned piece currently renders with, or a new material of the matching shader when none
        // is found.

        private void FindSkinMaterials()
        {
            object shaderManager = ShaderManagerInstanceField?.GetValue(null);
            Shader defaultShader = shaderManager != null ? Get<Shader>(shaderManager, "_defaultShader") : null;
            Shader boatShader = shaderManager != null ? Get<Shader>(shaderManager, "_boatShader") : null;

            // The first inventory slot whose material uses the item shader is copied.
            _itemMaterial = null;
            PlayerInventory inventory = Player.LocalPlayer != null ? Player.LocalPlayer.Inventory : null;
            List<InventorySlot> slots = inventory != null ? ItemSlotsField?.GetValue(inventory) as List<InventorySlot> : null;
            if (slots != null)
                foreach (InventorySlot slot in slots)
                {
                    Material material = (InventorySlotRendererField?.GetValue(slot) as Renderer)?.sharedMaterial;
                    if (material == null)
                        continue;
                    // Without a known item shader, any material that has the skin property counts.
                    if (defaultShader != null ? material.shader == defaultShader : material.HasProperty(ShaderManager.UseSkinID))
                    {
                        _itemMaterial = CleanCopy(material, "SkinCollectionItem");
                        break;
                    }
                }
            if (_itemMaterial == null && defaultShader != null)
                _itemMaterial = new Material(defaultShader) { name = "SkinCollectionItem" };

            _boatMaterial = null;
            Boat boat = SkinCatalog.FindBoat();
            Material boatMaterial = boat != null ? BoatSkinRendererField?.GetValue(boat) is Renderer rend ? rend.sharedMaterial : null : null;
            // A boat material with another shader is not copied; a new one of the boat shader is
            // made.
            if (boatMaterial != null && (boatShader == null || boatMaterial.shader == boatShader))
                _boatMaterial = CleanCopy(boatMaterial, "SkinCollectionBoat");
            else if (boatShader != null)
                _boatMaterial = new Material(boatShader) { name = "SkinCollectionBoat" };
            if (_itemMaterial == null)
                Plugin.Log.LogWarning("No item skin material found; skins will not render");
        }

        private static Material CleanCopy(Material source, string name)
        {
            var copy = new Material(source) { name = name };
            // Only set when the shader has the property.
            if (copy.HasProperty(ShaderManager.CooknessID))
                copy.SetFloat(ShaderManager.CooknessID, 0f); // the copy is shown uncooked
            return copy;
        }

        private static T Get<T>(object obj, string field)
        {
            object value = AccessTools.Field(obj.GetType(), field)?.GetValue(obj);
            // A missing field or one of another type gives default. For the float settings this is
            // 0, which stops the slot delay and the cloud animation.
            return value is T t ? t : default;
        }

        private static void LogHierarchy(Transform root)
        {
            var sb = new StringBuilder("Hierarchy of " + root.name + ":\n");
            Append(sb, root, 0);
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static void Append(StringBuilder sb, Transform t, int depth)
        {
            // The log stops eight levels below the root.
            if (depth > 8)
                return;
            string components = string.Join(", ",
                t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name));
            sb.Append(' ', depth * 2).Append(t.name).Append(" [").Append(components).Append("]\n");
            foreach (Transform child in t)
                Append(sb, child, depth + 1);
        }
    }
}
