/*
 * Checks dragging the popup by its title. The window moves by the mouse's travel and stays inside
 * the 1920 by 1080 screen. Its X, Y and pin state are saved to the config and restored after a
 * restart, and a pinned popup does not move.
 */
using UnityEngine;
using Xunit;

namespace ScarletTeleportGUI.Tests;

public sealed class DragTests : PluginTest
{
    private void Drag(Vector2 by)
    {
        var from = Center("Title");
        Press(from);
        Release(from + by);
    }

    [Fact]
    public void HeaderDragMovesClampsAndSaves()
    {
        Request("Alice");
        var start = WindowPosition;

        Drag(new Vector2(100, -50));
        Assert.Equal(start + new Vector2(100, -50), WindowPosition);
        // Y goes from the default 200 to 150 because the drag moved 50 down.
        Assert.Contains("X = 100", Config);
        Assert.Contains("Y = 150", Config);

        Drag(new Vector2(5000, -5000));
        // A 320 by 85 window clamped to the bottom right starts at 1600,0, since 1920 − 320 =
        // 1600.
        Assert.Contains("STP_RequestPopup [1600,0 320x85]", Screen);
        Drag(new Vector2(-9000, 9000));
        Assert.Contains("STP_RequestPopup [0,995 320x85]", Screen);

        Restart();
        Request("Bob");
        Assert.Contains("STP_RequestPopup [0,995 320x85]", Screen);
    }

    [Fact]
    public void PinStopsDraggingAndIsRestoredOnNextStart()
    {
        Request("Alice");
        Drag(new Vector2(100, -50));
        Click(Center("PinBtn"));
        Assert.Contains("Pinned = true", Config);

        Drag(new Vector2(200, 200));
        Assert.Equal(new Vector2(100, 150), WindowPosition);

        Restart();
        Request("Bob");
        Assert.Equal(new Vector2(100, 150), WindowPosition);
        Drag(new Vector2(200, 200));
        Assert.Equal(new Vector2(100, 150), WindowPosition);

        Click(Center("PinBtn"));
        Assert.Contains("Pinned = false", Config);
    }
}
