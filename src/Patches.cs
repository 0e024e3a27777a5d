/*
 * Harmony hooks that tie the popup to the game. The HUD canvas update builds the popup for each
 * new canvas, and each received chat line is offered to the popup while its chat system is kept
 * for sending commands. The game's input update is skipped while the popup suppresses input, and
 * leaving the world resets the popup.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using ScarletTeleportGUI.Services;
using ScarletTeleportGUI.Utilities;
using UnityEngine;

namespace ScarletTeleportGUI;

[HarmonyPatch]
internal static class Patches
{
    private static UICanvasBase? _hud;

    /// <summary>Initializes the popup once for each new HUD canvas.</summary>
    [HarmonyPatch(typeof(UICanvasSystem), nameof(UICanvasSystem.UpdateHideIfDisabled)), HarmonyPostfix]
    private static void CanvasPostfix(UICanvasBase canvas)
    {
        // The postfix runs every frame, but this reference check means Initialize runs only when a
        // different canvas object arrives, such as after leaving and rejoining.
        if (canvas == _hud) return;
        _hud = canvas;
        TeleportRequestPopup.Initialize(canvas.GetComponent<Canvas>()!, canvas.gameObject.layer);
    }

    [HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnMessageReceived)), HarmonyPostfix]
    private static void ChatPostfix(ClientChatSystem __instance, string text)
    {
        CommandSender.Chat = __instance;
        TeleportRequestPopup.TryHandleMessage(text);
    }

    /// <summary>Keeps clicks on the popup out of the game.</summary>
    [HarmonyPatch(typeof(InputActionSystem), nameof(InputActionSystem.OnUpdate)), HarmonyPrefix]
    private static bool InputPrefix() => !TeleportRequestPopup.SuppressesInput;

    [HarmonyPatch(typeof(ClientBootstrapSystem), nameof(ClientBootstrapSystem.OnDestroy)), HarmonyPrefix]
    private static void LeavePrefix() => TeleportRequestPopup.Reset();
}
