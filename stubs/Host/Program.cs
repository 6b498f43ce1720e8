// Stand-in for the game's executable started with BepInEx: it sets the game up from a world file, loads every
// plugin of BepInEx/plugins as BepInEx's chainloader does, then runs frames between typed commands, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Program
{
    private const float Frame = 1f / 60f;

    /// <summary>Arguments: [world file] [data folder] [plugins folder].</summary>
    public static int Main(string[] args)
    {
        string home = AppDomain.CurrentDomain.BaseDirectory;
        string world = args.Length > 0 ? args[0] : Path.Combine(home, "sample-world.txt");
        string data = args.Length > 1 ? args[1] : "host-data";
        Paths.ConfigPath = Path.Combine(data, "BepInEx", "config");
        Paths.PluginPath = args.Length > 2 ? args[2] : Path.Combine(home, "BepInEx", "plugins");
        World.Load(world, data);
        Chainloader.Start(Paths.PluginPath);
        PlayerLoop.Run(0.1f, Frame);
        string line;
        // Time passes only while a command runs frames, unlike a Unity player, whose frame loop
        // keeps running on its own without waiting for input.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            try
            {
                Execute(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e)
            {
                Console.WriteLine("! " + e.Message);
            }
        }
        return 0;
    }

    private static void Execute(string[] words)
    {
        string arg = words.Length > 1 ? words[1] : null;
        switch (words[0])
        {
            case "wait":
                PlayerLoop.Run(Seconds(arg), Frame);
                return;
            case "press":
                InputSystem.Press(arg);
                PlayerLoop.Run(words.Length > 2 ? Seconds(words[2]) : 0.1f, Frame);
                InputSystem.Release(arg);
                break;
            case "scheme":
                GameInfo.Input.SwitchCurrentControlScheme(arg);
                break;
            case "scroll":
                World.Scroll(int.Parse(arg));
                break;
            case "click":
                Click(arg);
                break;
            case "language":
                World.SetLanguage(arg);
                break;
            case "show":
                Console.Write(Show());
                return;
            case "controls":
                if (arg == "close") GameMenus.CloseControls();
                else GameMenus.OpenControls();
                break;
            case "rebind":
                GameMenus.Rebind(arg, words[2]);
                break;
            default:
                throw new ArgumentException("unknown command " + words[0]
                    + " (wait, press, scheme, scroll, click, language, show, controls, rebind, quit)");
        }
        PlayerLoop.RunFrame(Frame);
    }

    private static float Seconds(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Clicks the first active button of that name, from the topmost canvas down.</summary>
    private static void Click(string name)
    {
        Button button = VisibleCanvases().Reverse()
            .SelectMany(c => c.GetComponentsInChildren<Button>())
            .FirstOrDefault(b => b.name == name && Visible(b.transform));
        if (button == null) throw new ArgumentException("no button " + name);
        button.onClick.Invoke();
    }

    private static Canvas[] VisibleCanvases()
        => Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.isActiveAndEnabled && Visible(c.transform)
            && (c.transform.parent == null || c.transform.parent.GetComponentInParent<Canvas>() == null))
            .OrderBy(c => c.sortingOrder).ToArray();

    /// <summary>Active, and no CanvasGroup on the way up is fully transparent.</summary>
    private static bool Visible(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (!t.gameObject.activeInHierarchy || group != null && group.alpha <= 0f) return false;
        }
        return true;
    }

    /// <summary>Every visible canvas's texts and images, and what each journal slot shows.</summary>
    public static string Show()
    {
        var sb = new StringBuilder();
        foreach (Canvas canvas in VisibleCanvases())
        {
            sb.Append("[").Append(canvas.name).Append("]\n");
            Append(sb, canvas.transform);
        }
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, Transform t)
    {
        if (!Visible(t)) return;
        foreach (Component c in t.GetComponents<Component>())
        {
            if (c is TMP_Text text && text.enabled && !string.IsNullOrEmpty(text.text))
                sb.Append("  text ").Append(t.name).Append(": ").Append(text.text).Append('\n');
            else if (c is RawImage raw && raw.texture != null && t.GetComponentInParent<JournalSlot>() == null)
                sb.Append("  image ").Append(t.name).Append(": ").Append(raw.texture.name).Append(Tint(raw.color)).Append('\n');
            else if (c is Image image)
                sb.Append("  image ").Append(t.name).Append(Tint(image.color)).Append('\n');
            else if (c is JournalSlot slot)
                sb.Append("  slot ").Append(t.name).Append(": ").Append(Shows(slot)).Append('\n');
        }
        foreach (Transform child in t) Append(sb, child);
    }

    private static string Tint(Color color) => color == Color.white ? "" : " " + color;

    /// <summary>What the slot's image shows of its model: the camera's record for the slot's renderer.</summary>
    private static string Shows(JournalSlot slot)
    {
        var filter = Field(slot, "_filter") as MeshFilter;
        var image = Field(slot, "_image") as RawImage;
        Renderer renderer = filter != null ? filter.GetComponent<Renderer>() : null;
        string drawn = image?.texture is RenderTexture texture && renderer != null && texture.Drawn.TryGetValue(renderer, out string d) ? d : "empty";
        return drawn + (image != null ? Tint(image.color) : "");
    }

    private static object Field(object obj, string name)
        => obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(obj);
}
