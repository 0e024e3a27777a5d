/*
 * Moves a RectTransform with the mouse while the left button is held. Tick, called once a frame
 * per window, starts a drag when the button goes down over the handle and stores the offset
 * between the window and the pointer. Each later frame, it places the window at pointer plus
 * offset through the caller's clamp. Letting go ends the drag and calls onFinished, while Cancel
 * drops a drag without calling it.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ScarletTeleportGUI.Services;

/// <summary>Drags a window by a handle with the left button; one drag per target.</summary>
internal static class DragService
{
    // For each target being dragged: its anchoredPosition less the mouse, in the canvas's space.
    private static readonly Dictionary<RectTransform, Vector2> _offsets = new();

    internal static bool PointerOver(Transform t)
    {
        var mouse = Mouse.current;
        return mouse != null
            && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, mouse.position.ReadValue());
    }

    internal static void Tick(RectTransform target, Transform handle, Func<Vector2, Vector2> clamp,
        Action onFinished, RectTransform canvasRect, Action onStarted)
    {
        var mouse = Mouse.current;
        if (mouse == null) return;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, mouse.position.ReadValue(), null,
            out var local);

        if (_offsets.TryGetValue(target, out var offset))
        {
            if (mouse.leftButton.isPressed)
            {
                target.anchoredPosition = clamp(local + offset);
                return;
            }
            _offsets.Remove(target);
            onFinished();
        }
        else if (mouse.leftButton.wasPressedThisFrame && PointerOver(handle))
        {
            // Example: a window at (0,200) with the pointer at (-50,180) stores (50,20), so a
            // pointer moved to (50,130) asks clamp for (100,150).
            _offsets[target] = target.anchoredPosition - local;
            onStarted();
        }
    }

    internal static void Cancel(RectTransform target) => _offsets.Remove(target);
}
