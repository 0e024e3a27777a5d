/*
 * Checks that teleport-request chat lines open a popup with one row per requester, asserting on
 * the rows, title, timer and queue text. Most tests send chat lines and read back the object tree;
 * two first restart with an edited config line.
 */
using Xunit;

namespace ScarletTeleportGUI.Tests;

public sealed class RequestTests : PluginTest
{
    /// <summary>
    /// Returns the names of active children of "Rows" in child order, so assertions cover both
    /// which rows show and their order.
    /// </summary>
    private string[] Rows()
    {
        var rows = Find("Rows")!.transform;
        return Enumerable.Range(0, rows.childCount).Select(i => rows.GetChild(i).gameObject)
            .Where(go => go.activeSelf).Select(go => go.name).ToArray();
    }

    [Fact]
    public void RequestInChatOpensPopupWithRowAndTimer()
    {
        Request("Alice");

        Assert.Contains("Title [812,717 180x21] Запрос телепорта", Screen);
        Assert.Equal(new[] { "Row_Alice" }, Rows());
        Assert.Equal("30 с", Find("Row_Alice", "Timer")!.GetComponent<TMPro.TextMeshProUGUI>()!.text);
    }

    [Fact]
    public void RussianTaggedUnrelatedAndRepeatedRequests()
    {
        Request("Alice");
        Chat("Запрос на телепорт от Борис: у вас 20 сек");
        Chat("<color=#f00>Carl</color> has requested to teleport to you, you have 10 seconds to respond");
        // Neither this plain chat line nor the lower-case repeat below should add a row, so only
        // three rows are expected.
        Chat("Alice: has anyone seen my horse?");
        Request("alice");

        Assert.Equal(new[] { "Row_Alice", "Row_Борис", "Row_Carl" }, Rows());
    }

    [Fact]
    public void DisabledInConfigOpensNothing()
    {
        Restart("Enabled = true", "Enabled = false");
        Request("Alice");

        Assert.Null(Find("STP_RequestPopup"));
    }

    [Fact]
    public void MaxRowsQueuesTheRest()
    {
        Restart("MaxRows = 6", "MaxRows = 1");
        Request("Alice");
        Request("Bob");

        Assert.Equal(new[] { "Row_Alice" }, Rows());
        // With MaxRows at 1, Bob's request goes to the queue and shows as "+1".
        Assert.Contains("QueueTxt [806,661 308x14] +1 ещё в очереди", Screen);
    }

    [Fact]
    public void ExpiredRequestIsDroppedAndHidesWindow()
    {
        // "0 seconds" is lengthened to the 5-second minimum.
        Request("Alice", 0);
        Client.Wait(1);
        Assert.NotNull(Find("Row_Alice"));

        // One second plus five more passes the five-second minimum, so the popup is gone and Bob
        // then gets the only row.
        Client.Wait(5);
        Assert.Null(Find("STP_RequestPopup"));
        Request("Bob");
        Assert.Equal(new[] { "Row_Bob" }, Rows());
    }
}
