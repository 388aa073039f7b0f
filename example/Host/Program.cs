// The start: does the game's part and no more. It starts the stand-in engine, loads the plug-in as
// BepInEx does (a GameObject with each BepInPlugin class, so Awake runs), opens the game's main menu
// and runs frames, printing the log. Lines on standard input drive a session:
//   host | join | connect N | disconnect N | key KEY | click TEXT | type TEXT | frames N | screen | quit
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Bolt;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static void Main()
    {
        var plugin = Assembly.Load("Caldalin");
        foreach (var type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            new GameObject(type.Name).AddComponent(type);
        new GameObject("MainMenu").AddComponent<MainMenuButtons>();
        EngineLoop.Frames(10);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var parts = line.Trim().Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "host": BoltLauncher.StartServer(); break;
                case "join": BoltLauncher.StartClient(); break;
                case "connect": BoltStandIn.AddConnection(uint.Parse(arg)); break;
                case "disconnect": BoltStandIn.RemoveConnection(uint.Parse(arg)); break;
                case "key": EngineLoop.PressKey(Enum.Parse<KeyCode>(arg, true)); break;
                case "click":
                    EngineLoop.Click(arg);
                    // The game's own buttons (uGUI: main menu, placement screen) are clicked by their label.
                    foreach (var button in UnityEngine.Object.FindObjectsOfType<Button>()
                                 .Where(b => b.GetComponentInChildren<LocalizeText>()?.LocaleID == arg).ToArray())
                        button.onClick.Invoke();
                    break;
                case "type": EngineLoop.TypeText(arg); break;
                case "frames": EngineLoop.Frames(int.Parse(arg)); continue;
                case "screen": foreach (var drawn in EngineLoop.Drawn) Console.WriteLine(drawn); continue;
                case "quit": return;
                case "": continue;
                default: Console.WriteLine($"unknown command: {parts[0]}"); continue;
            }
            EngineLoop.Frame();
        }
    }
}
