/*
 * The host's part and no more: BepInEx loads the plugins, the game loads a world, the engine runs
 * frames, and the world is left again. Program runs it once; the tests share it.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>Loads the plugins of gameRoot/BepInEx/plugins, or the given assemblies.</summary>
    public static void Load(string gameRoot, IEnumerable<Assembly> plugins = null)
    {
        Paths.SetGameRoot(gameRoot);
        if (plugins == null) Chainloader.Start();
        else Chainloader.Start(plugins);
    }

    /// <summary>Runs frames of 20 ms.</summary>
    public static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) Engine.Step(0.02f);
    }
}

public static class Program
{
    /// <summary>Usage: Example [game folder]; the folder holds BepInEx/plugins and gets BepInEx/config.</summary>
    public static void Main(string[] args)
    {
        Host.Load(args.Length > 0 ? args[0] : System.AppContext.BaseDirectory);
        GameScene.Start();
        Host.Run(150);
        GameScene.Stop();
    }
}
