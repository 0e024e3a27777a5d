// The game's part: loads the plug-in as BepInEx's loader would, runs the client, and reads one input
// line at a time from standard input, running a frame after each.
using System.Globalization;
using ProjectM;
using ScarletTeleportGUI;

var plugin = new Plugin();
plugin.Load();
var client = new GameClient();
client.Frame();

string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Trim().Split(' ', 2);
    var rest = words.Length > 1 ? words[1] : "";
    switch (words[0])
    {
        case "chat": client.Chat.OnMessageReceived(rest); break;
        case "move":
            var xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            client.MoveMouse(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
            break;
        case "down": client.SetButton(true); break;
        case "up": client.SetButton(false); break;
        case "wait": client.Wait(double.Parse(rest, CultureInfo.InvariantCulture)); break;
        case "screen": Console.Write(client.Screen()); break;
        case "leave": client.Leave(); break;
        case "": break;
        default: Console.WriteLine("unknown input: " + line); break;
    }
    client.Frame();
}

Console.WriteLine($"[host] plug-in unloaded: {plugin.Unload()}");
Console.Write(client.Screen());
