using ProjectM.UI;

namespace ScarletTeleportGUI.Utilities;

internal static class CommandSender
{
    /// <summary>The chat system whose messages the chat patch last handled.</summary>
    internal static ClientChatSystem? Chat { get; set; }

    internal static void Send(string text) => Chat?.SendChatMessage(text);
}
