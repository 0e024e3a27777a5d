/*
 * Checks three things. A press and release over the popup never reaches the game's world input.
 * Leaving clears the popup from the old canvas while the rejoined canvas gets a fresh one.
 * Unloading removes both the popup and its patches.
 */
using UnityEngine;
using Xunit;

namespace ScarletTeleportGUI.Tests;

public sealed class LifecycleTests : PluginTest
{
    [Fact]
    public void ClicksOnThePopupStayOutOfTheGame()
    {
        // Outlasts the grace period that an earlier test's click may have left.
        Client.Wait(0.7);
        Click(new Vector2(100, 100));
        Assert.Equal(1, Client.Input.Clicks);

        Request("Alice");
        var title = Center("Title");
        Press(title);
        Release(title + new Vector2(50, 0));
        Click(Center("Row_Alice", "Accept"));

        // The count is still the one plain world click, so the title drag and the Accept click
        // were both withheld from InputActionSystem.
        Assert.Equal(1, Client.Input.Clicks);
        // Accept sent exactly one chat message.
        Assert.Single(Client.Chat.Sent);
    }

    [Fact]
    public void LeavingClearsThePopupAndRejoiningShowsItAgain()
    {
        Request("Alice");
        var oldHud = Client.Hud;

        Client.Leave();
        Client.Frame();
        // The popup is gone from the canvas that was left.
        Assert.Equal(0, oldHud.transform.childCount);

        Request("Bob");
        Assert.NotNull(Find("Row_Bob"));
        Assert.Null(Find("Row_Alice"));
    }

    [Fact]
    public void UnloadDestroysThePopupAndRemovesThePatches()
    {
        Request("Alice");

        Plugin.Unload();
        Assert.Null(Find("STP_RequestPopup"));

        // Patches left in place would initialize the popup again on the rejoin's canvas.
        Client.Leave();
        Client.Frame();
        Request("Bob");
        Assert.Null(Find("STP_RequestPopup"));
    }
}
