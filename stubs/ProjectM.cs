// Stand-in for the game's client: the HUD canvas, the systems whose methods the plug-in patches, the
// mouse and a main loop. No server runs; a screen dump stands in for the renderer.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace ProjectM.UI
{
    public class UICanvasBase : MonoBehaviour { }

    public class UICanvasSystem
    {
        /// <summary>Called by the game for the HUD canvas each frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateHideIfDisabled(UICanvasBase canvas) { }
    }

    public class ClientChatSystem
    {
        /// <summary>What the client sent to the server.</summary>
        public List<string> Sent { get; } = new();

        /// <summary>Called for each chat line that the server sends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMessageReceived(string text) => Console.WriteLine("[chat] " + text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendChatMessage(string text)
        {
            Console.WriteLine("[chat sent] " + text);
            Sent.Add(text);
        }
    }
}

namespace ProjectM
{
    public class InputActionSystem
    {
        /// <summary>Left presses that reached the world.</summary>
        public int Clicks { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            var mouse = Mouse.current!;
            if (!mouse.leftButton.wasPressedThisFrame) return;
            Clicks++;
            var p = mouse.position.ReadValue();
            Console.WriteLine($"[game] world click at {p.x},{p.y}");
        }
    }

    public class ClientBootstrapSystem
    {
        /// <summary>Called when the client leaves the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() => Console.WriteLine("[game] left the world");
    }

    /// <summary>The client's main loop. Screen points run from 0,0 at the bottom left to 1920,1080.</summary>
    public sealed class GameClient
    {
        private readonly Mouse _mouse = Mouse.current = new Mouse();

        public UICanvasSystem CanvasSystem { get; } = new();
        public ClientChatSystem Chat { get; } = new();
        public InputActionSystem Input { get; } = new();
        public ClientBootstrapSystem Bootstrap { get; } = new();
        public GameObject Hud { get; private set; } = MakeHud();

        private static GameObject MakeHud()
        {
            var hud = new GameObject("HUDCanvas") { layer = 5 };
            var rect = (RectTransform)hud.transform;
            rect.sizeDelta = new Vector2(1920f, 1080f);
            rect.anchoredPosition = new Vector2(960f, 540f);
            hud.AddComponent<Canvas>();
            hud.AddComponent<UICanvasBase>();
            return hud;
        }

        /// <summary>In Unity's order: the input step, the game's systems, then the coroutines.</summary>
        public void Frame()
        {
            _mouse.leftButton.Update();
            CanvasSystem.UpdateHideIfDisabled(Hud.GetComponent<UICanvasBase>()!);
            Input.OnUpdate();
            MonoBehaviour.ResumeCoroutines();
        }

        public void MoveMouse(float x, float y) => _mouse.position.Value = new Vector2(x, y);

        public void SetButton(bool down) => _mouse.leftButton.Down = down;

        /// <summary>Runs frames for that many seconds of real time.</summary>
        public void Wait(double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Frame();
                Thread.Sleep(15);
            }
        }

        /// <summary>Leaves the world and joins again, with a new HUD canvas.</summary>
        public void Leave()
        {
            Bootstrap.OnDestroy();
            Object.Destroy(Hud);
            Hud = MakeHud();
        }

        /// <summary>Each active object under the HUD canvas, indented: [x,y width x height] on screen, then its text.</summary>
        public string Screen()
        {
            var sb = new StringBuilder();
            Dump(Hud.transform, "", sb);
            return sb.ToString();
        }

        private static void Dump(Transform t, string indent, StringBuilder sb)
        {
            if (!t.gameObject.activeSelf) return;
            var r = RectTransformUtility.ScreenRect((RectTransform)t);
            var text = t.GetComponent<TextMeshProUGUI>()?.text;
            sb.AppendLine($"{indent}{t.gameObject.name} [{r.x:0},{r.y:0} {r.width:0}x{r.height:0}] {text}".TrimEnd());
            for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), indent + "  ", sb);
        }
    }
}
