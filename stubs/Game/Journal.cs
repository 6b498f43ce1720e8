// Stands in for the game's Journal ("thinking" mode): PlayerThinking, PlayerUI, ThinkingUI, its JournalSlots and their DripText.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

/// <summary>A fish or creature of the Journal.</summary>
public class Creature
{
    public string Name;
    public int Worth;
    public string Bait;
    public bool Caught;
    public bool Drip;
    public Mesh Mesh;
}

public static class PlayerThinking
{
    public static bool IsThinking { get; private set; }

    public static event Action OnThinking;

    /// <summary>The Journal key: opens or closes the Journal when the game can take it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ThinkingInput()
    {
        if (PauseManager.IsPaused || MainMenuManager.IsInMenu || ChatManager.IsTyping || Player.LocalPlayer == null)
        {
            return;
        }
        SetThinking(!IsThinking);
    }

    internal static void SetThinking(bool thinking)
    {
        IsThinking = thinking;
        PlayerCamera.ToggleMouse(IsThinking);
        PlayerUI.ToggleMainCanvas(!IsThinking);
        PlayerUI.ToggleFXCanvas(!IsThinking);
        PlayerUI.ToggleBossCanvas(!IsThinking);
        OnThinking?.Invoke();
        PlayerUI.OnToggleThinking();
    }
}

public partial class PlayerUI : MonoBehaviour
{
    private static PlayerUI _instance;
    private ThinkingUI _thinkingUI;
    private Canvas _mainCanvas;
    private Canvas _fxCanvas;
    private Canvas _bossCanvas;

    internal void Init(ThinkingUI thinkingUI, Canvas main, Canvas fx, Canvas boss)
    {
        _thinkingUI = thinkingUI;
        _mainCanvas = main;
        _fxCanvas = fx;
        _bossCanvas = boss;
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>The Journal's page input (mouse wheel, Prev/Next buttons).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ScrollThinkingPage(int input)
    {
        if (_instance != null && _instance._thinkingUI != null)
        {
            _instance._thinkingUI.Scroll(input);
        }
    }

    public static void ToggleMainCanvas(bool on) => Toggle(_instance != null ? _instance._mainCanvas : null, on);
    public static void ToggleFXCanvas(bool on) => Toggle(_instance != null ? _instance._fxCanvas : null, on);
    public static void ToggleBossCanvas(bool on) => Toggle(_instance != null ? _instance._bossCanvas : null, on);

    private static void Toggle(Canvas canvas, bool on)
    {
        if (canvas != null)
        {
            canvas.enabled = on;
        }
    }

    /// <summary>Fades the Journal in or out after IsThinking changed.</summary>
    public static void OnToggleThinking()
    {
        if (_instance != null && _instance._thinkingUI != null)
        {
            _instance._thinkingUI.OnToggleThinking();
        }
    }
}

/// <summary>
/// The Journal. Its canvas fades with a LeanTween on the canvas GameObject, started when IsThinking
/// is toggled; OnThinking shows the current page: the creatures in the slots, their models rendered
/// once by the Journal camera into GameInfo.JournalTexture, and the slots appearing one by one.
/// </summary>
public class ThinkingUI : MonoBehaviour
{
    private const float FadeTime = 0.25f;

    private CanvasGroup _thinkingCanvas;
    private CanvasGroup _thinkingHolderGroup;
    private TextMeshProUGUI _progressText;
    private TextMeshProUGUI _dripProgressText;
    private TextMeshProUGUI _dripChanceText;
    private LocalizeStringEvent _closeEvent;
    private float _slotAnimDelay = 0.1f;
    private AnimationCurve _cloudyCurveX;
    private AnimationCurve _cloudyCurveY;
    private float _animSpeed = 0.2f;
    private float _offsetStrength = 0.01f;
    private float _animStrength = 1f;
    private List<Transform> _cloudlyTransforms = new List<Transform>();
    private List<JournalSlot> _slots = new List<JournalSlot>();
    private float _thinkingAlpha;
    private Camera _journalCamera;
    private int _page;
    private float _animTime;
    [NonSerialized] private Coroutine _showRoutine;
    [NonSerialized] private PlayerInput _input;

    private int PageCount => Mathf.Max(1, Mathf.CeilToInt((float)GameInfo.Creatures.Count / Mathf.Max(1, _slots.Count)));

    internal void Init(CanvasGroup canvas, CanvasGroup holder, TextMeshProUGUI progress, TextMeshProUGUI dripProgress,
        TextMeshProUGUI dripChance, LocalizeStringEvent closeEvent, List<Transform> clouds,
        AnimationCurve curveX, AnimationCurve curveY, List<JournalSlot> slots, Camera journalCamera)
    {
        _thinkingCanvas = canvas;
        _thinkingHolderGroup = holder;
        _progressText = progress;
        _dripProgressText = dripProgress;
        _dripChanceText = dripChance;
        _closeEvent = closeEvent;
        _cloudlyTransforms = clouds;
        _cloudyCurveX = curveX;
        _cloudyCurveY = curveY;
        _slots = slots;
        _journalCamera = journalCamera;
    }

    private void OnEnable()
    {
        PlayerThinking.OnThinking += OnThinking;
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    private void OnDisable()
    {
        PlayerThinking.OnThinking -= OnThinking;
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
        if (_input != null)
        {
            _input.onControlsChanged -= OnControlsChanged;
        }
        _input = null;
    }

    private void Start()
    {
        _input = GameInfo.Input;
        if (_input != null)
        {
            _input.onControlsChanged += OnControlsChanged;
        }
    }

    private bool Shown => _thinkingCanvas != null && _thinkingCanvas.gameObject.activeSelf;

    public void OnToggleThinking()
    {
        bool show = PlayerThinking.IsThinking;
        GameObject canvas = _thinkingCanvas.gameObject;
        LeanTween.cancel(canvas);
        if (show)
        {
            canvas.SetActive(true);
            RefreshCloseText();
        }
        LeanTween.value(canvas, SetAlpha, _thinkingAlpha, show ? 1f : 0f, FadeTime).setOnComplete(() =>
        {
            if (!show)
            {
                canvas.SetActive(false);
            }
        });
    }

    private void SetAlpha(float alpha)
    {
        _thinkingAlpha = alpha;
        _thinkingCanvas.alpha = alpha;
        _thinkingHolderGroup.alpha = alpha;
        ShaderManager.SetThinkingAlpha(alpha);
    }

    private void OnThinking()
    {
        if (PlayerThinking.IsThinking)
        {
            ShowPage();
        }
    }

    public void Scroll(int input)
    {
        int page = Mathf.Clamp(_page + input, 0, PageCount - 1);
        if (page == _page)
        {
            return;
        }
        _page = page;
        ShowPage();
    }

    private void ShowPage()
    {
        _page = Mathf.Clamp(_page, 0, PageCount - 1);
        FillSlots();
        _journalCamera.Render();
        RefreshTexts();
        foreach (JournalSlot slot in _slots)
        {
            slot.HideSlot();
        }
        if (_showRoutine != null)
        {
            StopCoroutine(_showRoutine);
        }
        _showRoutine = StartCoroutine(ShowSlots());
    }

    private void FillSlots()
    {
        for (int i = 0; i < _slots.Count; i++)
        {
            int index = _page * _slots.Count + i;
            _slots[i].SetCreature(index < GameInfo.Creatures.Count ? GameInfo.Creatures[index] : null);
        }
    }

    private IEnumerator ShowSlots()
    {
        foreach (JournalSlot slot in _slots)
        {
            slot.ShowSlot();
            yield return new WaitForSecondsRealtime(_slotAnimDelay);
        }
        _showRoutine = null;
    }

    private void RefreshTexts()
    {
        int caught = GameInfo.Creatures.FindAll(c => c.Caught).Count;
        int drips = GameInfo.Creatures.FindAll(c => c.Caught && c.Drip).Count;
        int total = GameInfo.Creatures.Count;
        _progressText.text = JournalText.Get("Journal.Progress", caught, total, _page + 1, PageCount);
        _dripProgressText.text = JournalText.Get("Journal.DripProgress", drips, total);
        _dripChanceText.text = JournalText.Get("Journal.DripChance", GameInfo.DripChance);
        RefreshCloseText();
    }

    /// <summary>
    /// The close prompt names the Journal key. The stand-in's LocalizedString takes no stored
    /// arguments, so the event is kept disabled and its string is formatted here.
    /// </summary>
    private void RefreshCloseText()
    {
        TMP_Text text = _closeEvent.GetComponent<TMP_Text>();
        InputAction action = GameInfo.Input != null ? GameInfo.Input.actions.FindAction("PlayerTab") : null;
        string key = action != null ? SpriteManager.InputToSpriteName(action) ?? action.GetBindingDisplayString() : "";
        text.text = _closeEvent.StringReference.GetLocalizedString(key);
    }

    private void OnLocaleChanged(Locale locale)
    {
        if (!Shown)
        {
            return;
        }
        FillSlots();
        RefreshTexts();
    }

    private void OnControlsChanged(PlayerInput input)
    {
        if (Shown)
        {
            RefreshCloseText();
        }
    }

    private void Update()
    {
        // A Journal hidden at once from outside (alpha set to 0, tween cancelled) is switched off
        // once the thinking mode is over.
        if (Shown && !PlayerThinking.IsThinking && _thinkingAlpha <= 0f && !LeanTween.isTweening(_thinkingCanvas.gameObject))
        {
            _thinkingCanvas.gameObject.SetActive(false);
        }
        if (!Shown || _cloudyCurveX == null || _cloudyCurveY == null)
        {
            return;
        }
        foreach (Transform cloud in _cloudlyTransforms)
        {
            Vector3 p = cloud.parent.position;
            float cycle = Mathf.Repeat(_animTime + (p.x + p.y) * _offsetStrength, 1f);
            cloud.localPosition = new Vector3(_cloudyCurveX.Evaluate(cycle), _cloudyCurveY.Evaluate(cycle), 0f) * _animStrength;
        }
        _animTime += Time.deltaTime * _animSpeed;
    }
}

/// <summary>One creature on a Journal page: texts, and its model under the Journal camera shown through a RawImage.</summary>
public class JournalSlot : MonoBehaviour
{
    private MeshFilter _filter;
    private TextMeshProUGUI _nameText;
    private TextMeshProUGUI _worthText;
    private TextMeshProUGUI _baitText;
    private RawImage _image;
    private DripText _dripText;

    internal void Init(MeshFilter filter, TextMeshProUGUI name, TextMeshProUGUI worth, TextMeshProUGUI bait,
        RawImage image, DripText drip)
    {
        _filter = filter;
        _nameText = name;
        _worthText = worth;
        _baitText = bait;
        _image = image;
        _dripText = drip;
    }

    /// <summary>Shows the creature; one not caught yet is a black silhouette without name or details. Null blanks the slot.</summary>
    public void SetCreature(Creature creature)
    {
        _filter.mesh = creature != null ? creature.Mesh : null;
        _dripText.SetDrip(creature != null && creature.Caught && creature.Drip);
        if (creature == null)
        {
            _nameText.text = "";
            _nameText.gameObject.SetActive(false);
            _worthText.text = "";
            _baitText.text = "";
            _image.color = Color.white;
            return;
        }
        _nameText.gameObject.SetActive(true);
        _nameText.text = creature.Caught ? creature.Name : JournalText.Get("Journal.Unknown");
        _worthText.text = creature.Caught ? JournalText.Get("Journal.Worth", creature.Worth) : "";
        _baitText.text = creature.Caught ? JournalText.Get("Journal.Bait", creature.Bait) : "";
        _image.color = creature.Caught ? Color.white : Color.black;
    }

    /// <summary>The slot pops in: it is drawn at full size again.</summary>
    public void ShowSlot()
    {
        transform.localScale = Vector3.one;
    }

    internal void HideSlot()
    {
        transform.localScale = Vector3.zero;
    }
}

/// <summary>The "Drip" tag of a slot, shown for caught drip creatures.</summary>
public class DripText : MonoBehaviour
{
    public void SetDrip(bool drip)
    {
        gameObject.SetActive(drip);
    }
}

/// <summary>The Journal's strings, from the game's string table.</summary>
internal static class JournalText
{
    public static string Get(string key, params object[] args)
    {
        return new LocalizedString(LocalizationManager.Table, key).GetLocalizedString(args);
    }
}
