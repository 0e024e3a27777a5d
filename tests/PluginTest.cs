using ProjectM;
using UnityEngine;
using Xunit;

// The popup is static: one test at a time, each unloading what it loaded.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScarletTeleportGUI.Tests;

/// <summary>Loads the plug-in as BepInEx's loader does, with a new config file, and runs a client.</summary>
public abstract class PluginTest : IDisposable
{
    protected const string ConfigPath = "BepInEx/config/ScarletTeleportGUI.cfg";
    protected Plugin Plugin = null!;
    protected GameClient Client = null!;

    protected PluginTest()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        Start();
    }

    public void Dispose() => Plugin.Unload();

    private void Start()
    {
        Plugin = new Plugin();
        Plugin.Load();
        Client = new GameClient();
        Client.Frame();
    }

    /// <summary>Unloads, replaces text in the config file, then loads and starts a new client.</summary>
    protected void Restart(string from = "", string to = "")
    {
        Plugin.Unload();
        if (from != "") File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace(from, to));
        Start();
    }

    protected string Config => File.ReadAllText(ConfigPath);
    protected string Screen => Client.Screen();

    protected void Chat(string text)
    {
        Client.Chat.OnMessageReceived(text);
        Client.Frame();
    }

    protected void Request(string name, int seconds = 30) =>
        Chat($"{name} has requested to teleport to you, you have {seconds} seconds to respond");

    /// <summary>The active object reached by names, each found at any depth below the last.</summary>
    protected GameObject? Find(params string[] path)
    {
        GameObject? found = Client.Hud;
        foreach (var name in path) found = found == null ? null : Below(found.transform, name);
        return found;
    }

    private static GameObject? Below(Transform t, string name)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            var child = t.GetChild(i);
            if (!child.gameObject.activeSelf) continue;
            if (child.gameObject.name == name) return child.gameObject;
            if (Below(child, name) is { } found) return found;
        }
        return null;
    }

    protected Vector2 WindowPosition => ((RectTransform)Find("STP_RequestPopup")!.transform).anchoredPosition;

    protected Vector2 Center(params string[] path)
    {
        var r = RectTransformUtility.ScreenRect((RectTransform)Find(path)!.transform);
        return new Vector2(r.x + r.width / 2, r.y + r.height / 2);
    }

    protected void MoveTo(Vector2 at)
    {
        Client.MoveMouse(at.x, at.y);
        Client.Frame();
    }

    protected void Press(Vector2 at)
    {
        MoveTo(at);
        Client.SetButton(true);
        Client.Frame();
    }

    protected void Release(Vector2 at)
    {
        MoveTo(at);
        Client.SetButton(false);
        Client.Frame();
    }

    protected void Click(Vector2 at)
    {
        Press(at);
        Release(at);
    }
}
