// Stand-in for the Unity engine: the members that the plug-in calls, so that its code runs here.
// It draws nothing; every GameObject's transform is a RectTransform with Unity's layout math.
using System.Collections;
using System.Diagnostics;

namespace UnityEngine;

public class Object
{
    public string name { get; set; } = "";

    /// <summary>Detaches and deactivates at once (Unity does it at the end of the frame).</summary>
    public static void Destroy(Object obj)
    {
        // A component passed in is left alone here, whereas Unity destroys components too.
        if (obj is not GameObject go) return;
        go.transform.SetParent(null, false);
        go.SetActive(false);
    }

    /// <summary>
    /// Does nothing here, whereas Unity keeps the object alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = new RectTransform();
        transform.gameObject = this;
        _components.Add(transform);
    }

    public int layer { get; set; }
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);

    public T AddComponent<T>() where T : Component, new()
    {
        if (transform is T own) return own;
        var component = new T { gameObject = this };
        _components.Add(component);
        return component;
    }

    public T? GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    public void SetActive(bool value) => activeSelf = value;
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public T? GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component { }

public class Coroutine { }

public class MonoBehaviour : Behaviour
{
    /// <summary>Stand-in only: every started routine; they live for the whole process.</summary>
    internal static readonly List<IEnumerator> Running = new();

    /// <summary>Runs the routine up to its first yield, then once a frame (yield return null).</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine.MoveNext()) Running.Add(routine);
        return new Coroutine();
    }

    /// <summary>Stand-in only: the frame's coroutine step.</summary>
    internal static void ResumeCoroutines()
    {
        // Whatever a routine yields, it resumes on the next frame here, whereas Unity waits as the
        // yielded instruction says, such as WaitForSeconds.
        foreach (var routine in Running.ToArray())
            if (!routine.MoveNext()) Running.Remove(routine);
    }
}

public class Transform : Component
{
    private readonly List<Transform> _children = new();

    public Transform? parent { get; private set; }
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];

    /// <summary>
    /// worldPositionStays is ignored here, whereas Unity, given true, changes the local position so
    /// that the world position stays put.
    /// </summary>
    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        parent?._children.Remove(this);
        parent = newParent;
        parent?._children.Add(this);
    }

    public void SetAsLastSibling()
    {
        if (parent == null) return;
        parent._children.Remove(this);
        parent._children.Add(this);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }

    public Vector2 offsetMin
    {
        get => anchoredPosition - sizeDelta * pivot;
        set
        {
            var d = value - offsetMin;
            sizeDelta -= d;
            anchoredPosition += d * (Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
        set
        {
            var d = value - offsetMax;
            sizeDelta += d;
            anchoredPosition += d * pivot;
        }
    }

    /// <summary>In local space: the pivot is at 0,0.</summary>
    public Rect rect
    {
        get
        {
            var parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
            var size = parentSize * (anchorMax - anchorMin) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>Where the pivot stands on the screen (an overlay canvas, no scale).</summary>
    internal Vector2 ScreenPivot()
    {
        if (parent is not RectTransform p) return anchoredPosition;
        var pr = p.rect;
        var anchor = anchorMin + (anchorMax - anchorMin) * pivot;
        return p.ScreenPivot() + new Vector2(pr.x, pr.y) + anchor * new Vector2(pr.width, pr.height) + anchoredPosition;
    }
}

public static class RectTransformUtility
{
    /// <summary>Stand-in only: the rect in screen points, 0,0 at the bottom left.</summary>
    public static Rect ScreenRect(RectTransform rect)
    {
        var r = rect.rect;
        var at = rect.ScreenPivot();
        return new Rect(at.x + r.x, at.y + r.y, r.width, r.height);
    }

    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
        ScreenRect(rect).Contains(screenPoint);

    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera? cam,
        out Vector2 localPoint)
    {
        // Ignores cam and any scale or rotation, which Unity takes into account, and reports
        // success every time.
        localPoint = screenPoint - rect.ScreenPivot();
        return true;
    }
}

public class Camera : Behaviour { }

public sealed class Canvas : Behaviour { }

public record struct Vector2(float x, float y)
{
    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
}

public record struct Rect(float x, float y, float width, float height)
{
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
}

public record struct Color(float r, float g, float b, float a)
{
    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Abs(float f) => Math.Abs(f);
}

public static class Time
{
    /// <summary>
    /// The clock starts when this class is initialised, not at application start as in Unity.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
}

/// <summary>
/// Empty here, whereas Unity's Random has members such as Range and value.
/// </summary>
public static class Random { }
