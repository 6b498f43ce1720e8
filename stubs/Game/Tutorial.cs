// Stands in for the game's tutorial boxes: PlayerTutorial shows them from a box prefab, TutorialBox is one box on screen.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

/// <summary>
/// PlayerTutorial keeps one TutorialBox per key, cloned from the prefab given to Init into its
/// holder, so Init must come before Show; Show skips a key already shown. Each box localizes its
/// title and description from the Tutorials table, stacks below its earlier siblings, and on Finish
/// recolours, leaves the map and destroys itself.
/// </summary>
public class PlayerTutorial : MonoBehaviour
{
    public const string Table = "Tutorials";

    public static PlayerTutorial Instance { get; private set; }

    private Dictionary<string, TutorialBox> _tutorialToBox = new Dictionary<string, TutorialBox>();
    private TutorialBox _box;
    private RectTransform _tutorialHolder;

    internal void Init(TutorialBox prefab, RectTransform holder)
    {
        _box = prefab;
        _tutorialHolder = holder;
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Puts up the box of the tutorial with this key, once while it is on screen.</summary>
    public void Show(string key)
    {
        if (_tutorialToBox.ContainsKey(key)) return;
        TutorialBox box = Instantiate(_box, _tutorialHolder);
        box.name = "Tutorial_" + key;
        box.Setup(key, _tutorialHolder);
        _tutorialToBox[key] = box;
    }

    /// <summary>The player has done what the tutorial asked: its box finishes.</summary>
    public void Finish(string key)
    {
        if (_tutorialToBox.TryGetValue(key, out TutorialBox box)) box.Finish();
    }

    internal void Remove(TutorialBox box)
    {
        foreach (string key in _tutorialToBox.Where(p => p.Value == box).Select(p => p.Key).ToList())
        {
            _tutorialToBox.Remove(key);
        }
    }
}

public class TutorialBox : MonoBehaviour
{
    private RectTransform _rectParent;
    private Image _image;
    private Color _finishedColor;
    private TextMeshProUGUI _titleText;
    private TextMeshProUGUI _descriptionText;

    internal void Init(Image image, Color finishedColor, TextMeshProUGUI title, TextMeshProUGUI description)
    {
        _image = image;
        _finishedColor = finishedColor;
        _titleText = title;
        _descriptionText = description;
    }

    internal void Setup(string key, RectTransform parent)
    {
        _rectParent = parent;
        Localize(_titleText, "Tutorial." + key + ".Title");
        Localize(_descriptionText, "Tutorial." + key + ".Description");
        Place();
    }

    private static void Localize(TextMeshProUGUI text, string entry)
    {
        LocalizeStringEvent localize = text.GetComponent<LocalizeStringEvent>();
        localize.StringReference = new LocalizedString(PlayerTutorial.Table, entry);
        localize.RefreshString();
    }

    private void OnEnable()
    {
        Place();
    }

    /// <summary>Boxes stack downwards from the top of their holder.</summary>
    private void Place()
    {
        if (_rectParent == null || transform.parent != _rectParent) return;
        RectTransform rect = (RectTransform)transform;
        rect.anchoredPosition = new Vector2(0f, -transform.GetSiblingIndex() * rect.sizeDelta.y);
    }

    public void Finish()
    {
        if (_image != null) _image.color = _finishedColor;
        if (PlayerTutorial.Instance != null) PlayerTutorial.Instance.Remove(this);
        Destroy(gameObject);
    }
}
