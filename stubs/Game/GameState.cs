// Stands in for the game's static state: pause, menus, chat, end of game, loading, driving, UI, cursor and LeanTween.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class PauseManager
{
    public static bool IsPaused { get; set; }

    /// <summary>
    /// The Pause action: in the Journal it closes the Journal; elsewhere it opens or closes the pause menu, which
    /// shows the cursor.
    /// </summary>
    public static void Toggle()
    {
        if (!IsPaused && PlayerThinking.IsThinking)
        {
            PlayerThinking.SetThinking(false);
            return;
        }
        IsPaused = !IsPaused;
        PlayerCamera.ToggleMouse(IsPaused || PlayerThinking.IsThinking);
    }
}

public static class MainMenuManager
{
    public static bool IsInMenu { get; set; }
}

public static class ChatManager
{
    public static bool IsTyping { get; set; }
}

public static class EndGameUI
{
    public static bool IsShowingEndGame { get; set; }
}

public static class EndGameEffects
{
    public static bool IsShowingEndGame { get; set; }
}

public static class LoadingManager
{
    public static bool IsLoadingIn { get; set; }
}

public static class IslandManager
{
    public static bool IsLoading { get; set; }
}

public static class SelfDrivingBoat
{
    public static bool IsDriving { get; set; }
}

public partial class PlayerUI
{
    public static bool UIDisabled { get; set; }
}

public static class PlayerCamera
{
    /// <summary>Whether the cursor is shown (and the camera stops following the mouse).</summary>
    public static bool MouseShown { get; set; }

    public static void ToggleMouse(bool show)
    {
        MouseShown = show;
    }
}

/// <summary>Value tweens on GameObjects, run in unscaled time by a hidden behaviour.</summary>
public static class LeanTween
{
    private static readonly List<LTDescr> Tweens = new List<LTDescr>();
    private static GameObject _runner;

    public static LTDescr value(GameObject target, Action<float> onUpdate, float from, float to, float time)
    {
        if (_runner == null)
        {
            _runner = new GameObject("~LeanTween");
            _runner.AddComponent<LeanTweenRunner>();
        }
        var tween = new LTDescr { Target = target, OnUpdate = onUpdate, From = from, To = to, Time = time };
        Tweens.Add(tween);
        return tween;
    }

    public static void cancel(GameObject target)
    {
        Tweens.RemoveAll(t => t.Target == target);
    }

    public static bool isTweening(GameObject target)
    {
        return Tweens.Exists(t => t.Target == target);
    }

    internal static void Step(float delta)
    {
        foreach (LTDescr tween in Tweens.ToArray())
        {
            if (!Tweens.Contains(tween))
            {
                continue;
            }
            if (tween.Target == null)
            {
                Tweens.Remove(tween);
                continue;
            }
            tween.Elapsed += delta;
            float t = tween.Time > 0f ? Mathf.Clamp01(tween.Elapsed / tween.Time) : 1f;
            tween.OnUpdate?.Invoke(Mathf.Lerp(tween.From, tween.To, t));
            if (t >= 1f && Tweens.Remove(tween))
            {
                tween.OnComplete?.Invoke();
            }
        }
    }
}

public class LTDescr
{
    internal GameObject Target;
    internal Action<float> OnUpdate;
    internal Action OnComplete;
    internal float From, To, Time, Elapsed;

    public LTDescr setOnComplete(Action onComplete)
    {
        OnComplete = onComplete;
        return this;
    }
}

internal class LeanTweenRunner : MonoBehaviour
{
    private void Update()
    {
        LeanTween.Step(Time.unscaledDeltaTime);
    }
}
