using System;
using System.IO;
using System.Linq;
using BepInEx;
using Pigeon.Movement;
using PullYourselfTogether;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The plug-in's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The hub as the start sets it up, with the plug-in loaded as the loader loads it; the console is
/// read as the log. Disposing leaves the game, which unloads the plug-in.
/// </summary>
internal sealed class World : IDisposable
{
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;
    public readonly Player Me;
    public readonly Plugin Plugin;
    public readonly Keyboard Keys = new();

    public World(ulong clientId = 0)
    {
        Engine.Reset();
        GameManager.players.Clear();
        DeadPlayerPart.allParts.Clear();
        Highlighter.pings.Clear();
        (Keyboard.current, Mouse.current, Gamepad.current) = (Keys, new Mouse(), null);
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("pyt").FullName;
        Console.SetOut(log);

        LevelData.LoadHub();
        NetworkManager.Singleton.Shutdown();
        if (clientId == 0) NetworkManager.Singleton.StartHost();
        else NetworkManager.Singleton.StartClient(clientId);
        Me = GameManager.SpawnPlayer(clientId, "Me", Vector3.zero, true);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public string Log => log.ToString();
    public CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

    public void Run(float seconds)
    {
        for (var t = 0f; t < seconds - 0.001f; t += 0.02f) Engine.Frame(0.02f);
    }

    public static GameObject Find(string name) => GameObject.all.LastOrDefault(go => go.name == name);

    public void Dispose()
    {
        Engine.Reset();
        Console.SetOut(console);
        Directory.Delete(Paths.BepInExRootPath, true);
        Assert.False(Log.Contains("Exception"), Log);
    }
}
