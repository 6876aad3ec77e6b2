// Plays the loader's and the game's part, so the plug-in loads, records one death and shows its
// stats window: dotnet run --project example -- CAUSE HEIGHT [PERK...]
using BepInEx;
using GrudgeLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game's player; Kill is the death method that the plug-in hooks.
/// </summary>
public class ENT_Player : MonoBehaviour
{
    public List<string> perks = new List<string>();

    // Never inlined, so Harmony's patch is always reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill(string cause)
    {
        Console.WriteLine("The player dies: " + cause);
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: dotnet run --project example -- CAUSE HEIGHT [PERK...]");
            return;
        }

        // The loader: the config folder, then Unity's Awake call on the new component.
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        GrudgeLogMod mod = new GrudgeLogMod();
        Call(mod, "Awake");

        // The game: load the scene, place the player, kill it.
        SceneManager.LoadScene("Game");
        ENT_Player player = new ENT_Player();
        player.transform.position = new Vector3(0f, float.Parse(args[1], CultureInfo.InvariantCulture), 0f);
        player.perks.AddRange(args.Skip(2));
        player.Kill(args[0]);

        // The toggle key, pressed once.
        Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.F8 };
        Call(mod, "OnGUI");
    }

    // Unity calls a component's messages by name, whatever their access.
    static void Call(object target, string name)
    {
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);
    }
}
