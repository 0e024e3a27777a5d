/*
 * Drives the popup's buttons with the mouse as a player would. Deny and accept send the matching
 * chat command and remove the row or the popup, and a release away from a button cancels the
 * press. Closing keeps rows for the next request, and pinning changes the label and colour, while
 * hovering brightens the button.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ScarletTeleportGUI.Tests;

public sealed class ButtonTests : PluginTest
{
    [Fact]
    public void DenySendsCommandAndMovesLaterRowsUp()
    {
        Request("Alice");
        Request("Bob");
        var firstRow = Center("Row_Alice");

        Click(Center("Row_Alice", "Deny"));

        Assert.Equal(new[] { ".stp tpd Alice" }, Client.Chat.Sent);
        Assert.Null(Find("Row_Alice"));
        // Bob's row now sits exactly where Alice's was, so the remaining rows are laid out again
        // after a removal.
        Assert.Equal(firstRow, Center("Row_Bob"));
    }

    [Fact]
    public void AcceptSendsCommandOnlyForAPressAndReleaseOnIt()
    {
        Request("Alice");
        var accept = Center("Row_Alice", "Accept");

        Press(accept);
        Release(new Vector2(accept.x + 100, accept.y));
        Assert.Empty(Client.Chat.Sent);

        Click(accept);
        Assert.Equal(new[] { ".stp tpa Alice" }, Client.Chat.Sent);
        Assert.Null(Find("STP_RequestPopup"));

        // The popup is hidden after accepting, so a click on the same spot reaches no active
        // button and sends nothing more.
        Click(accept);
        Assert.Single(Client.Chat.Sent);
    }

    [Fact]
    public void CloseHidesAndNextRequestShowsEarlierRows()
    {
        Request("Alice");
        Click(Center("CloseBtn"));
        Assert.Null(Find("STP_RequestPopup"));

        Request("Bob");
        Assert.NotNull(Find("Row_Alice"));
        Assert.NotNull(Find("Row_Bob"));
    }

    [Fact]
    public void PinRelabelsAndRecoloursAndHoverLightens()
    {
        Request("Alice");
        var pin = Find("PinBtn")!.GetComponent<Image>()!;
        Assert.Equal("Закрепить", Find("PinTxt")!.GetComponent<TMPro.TextMeshProUGUI>()!.text);
        var unpinned = pin.color;

        MoveTo(Center("PinBtn"));
        Assert.True(pin.color.r > unpinned.r);

        Click(Center("PinBtn"));
        MoveTo(Vector2.zero);
        Assert.Equal("Закреплено", Find("PinTxt")!.GetComponent<TMPro.TextMeshProUGUI>()!.text);
        Assert.Equal(new Color(0.30f, 0.24f, 0.10f, 0.95f), pin.color);
    }
}
