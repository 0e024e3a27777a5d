// Stand-ins for Unity's UI, TextMeshPro, events, event system and input system: the members that the
// plug-in calls. Nothing is drawn; the host moves the mouse and sets its left button.
using System.Globalization;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public float fadeDuration;
    }

    public class Button : Behaviour
    {
        public Graphic? targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, BottomLeft }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }

        /// <summary>
        /// Only the literal {0} is replaced, with the number in invariant culture; TextMeshPro's
        /// SetText also honours format specifiers such as {0:2}.
        /// </summary>
        public void SetText(string sourceText, float arg0) =>
            text = sourceText.Replace("{0}", arg0.ToString(CultureInfo.InvariantCulture));
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// Here UnityAction is a class wrapping an Action, whereas Unity declares it as a delegate
    /// type.
    /// </summary>
    public sealed class UnityAction(Action action)
    {
        public void Invoke() => action();
        public static implicit operator UnityAction(Action action) => new(action);
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour { }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : Behaviour { }
}

namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        public static Mouse? current { get; set; }
        public ButtonControl leftButton { get; } = new();
        public Vector2Control position { get; } = new();
    }

    public sealed class ButtonControl
    {
        private bool _wasPressed;
        /// <summary>Stand-in only: the device's state, read at the next frame's input step.</summary>
        internal bool Down;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && !_wasPressed;
        public bool wasReleasedThisFrame => !isPressed && _wasPressed;

        /// <summary>Stand-in only: the frame's input step.</summary>
        internal void Update()
        {
            _wasPressed = isPressed;
            isPressed = Down;
        }
    }

    public sealed class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }
}
