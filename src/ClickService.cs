using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ScarletTeleportGUI.Services;

/// <summary>
/// Clicks and hover tints for the popup's buttons: a left press inside a button arms it, and a
/// release inside the same button while armed runs its handler.
/// </summary>
internal static class ClickService
{
    private sealed class Entry(RectTransform rect, Graphic graphic, string name, Action onClick)
    {
        public readonly RectTransform Rect = rect;
        public readonly Graphic Graphic = graphic;
        public readonly string Name = name;
        public readonly Action OnClick = onClick;
        public Color Base = graphic.color;
        public bool Armed;
    }

    private static readonly List<Entry> _entries = new();
    private static bool _loopStarted;

    internal static void Register(RectTransform rect, Graphic graphic, string name, Action onClick)
    {
        _entries.Add(new Entry(rect, graphic, name, onClick));

        if (!_loopStarted)
        {
            _loopStarted = true;
            Core.StartCoroutine(UpdateLoop());
        }
    }

    /// <summary>The graphic's current colour becomes the one that tints apply to.</summary>
    internal static void Rebase(Graphic graphic)
    {
        foreach (var e in _entries)
            if (e.Graphic == graphic) e.Base = graphic.color;
    }

    private static IEnumerator UpdateLoop()
    {
        while (true)
        {
            var mouse = Mouse.current;
            // A handler may register or hide buttons, so the list is copied first.
            if (mouse != null)
                foreach (var e in _entries.ToArray())
                    Update(e, mouse);

            yield return null;
        }
    }

    private static void Update(Entry e, Mouse mouse)
    {
        if (!e.Rect.gameObject.activeInHierarchy)
        {
            e.Armed = false;
            return;
        }

        bool over = RectTransformUtility.RectangleContainsScreenPoint(e.Rect, mouse.position.ReadValue());
        if (mouse.leftButton.wasPressedThisFrame) e.Armed = over;
        else if (mouse.leftButton.wasReleasedThisFrame)
        {
            if (e.Armed && over)
            {
                try
                {
                    e.OnClick();
                }
                catch (Exception ex)
                {
                    Core.Log.LogError($"[ScarletTeleportGUI][UI] Button '{e.Name}' handler failed: {ex}");
                }
            }
            e.Armed = false;
        }

        var colors = e.Rect.GetComponent<Button>()?.colors;
        if (colors is { } c)
            e.Graphic.color = e.Base * (!over ? c.normalColor : e.Armed ? c.pressedColor : c.highlightedColor);
    }
}
