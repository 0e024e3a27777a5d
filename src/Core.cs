/*
 * Holds the plug-in's log, which Load assigns, and starts coroutines on one hidden GameObject that
 * the first StartCoroutine call creates and marks to survive scene loads; later calls reuse its
 * runner.
 */
using System.Collections;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ScarletTeleportGUI;

internal static class Core
{
    private static CoroutineRunner? _runner;

    internal static ManualLogSource Log { get; set; } = null!;

    internal static Coroutine StartCoroutine(IEnumerator routine)
    {
        if (_runner == null)
        {
            var go = new GameObject("ScarletTeleportGUI_Coroutines");
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<CoroutineRunner>();
        }
        return _runner.StartCoroutine(routine);
    }

    private sealed class CoroutineRunner : MonoBehaviour { }
}
