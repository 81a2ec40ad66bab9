// The start: does the host's part of loading the plug-in, and no more. It sets up the game's hub
// with the local player as the network host, loads the plug-in as the loader does and runs frames
// in real time, about 50 a second, until the seconds are up. The log goes to the console.
//
//   dotnet run --project example -- <loader folder> <seconds>
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using Pigeon.Movement;
using PullYourselfTogether;
using Unity.Netcode;
using UnityEngine;

var folder = args.Length > 0 ? args[0] : "BepInEx";
var seconds = args.Length > 1 ? double.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 60;
Paths.BepInExRootPath = Path.GetFullPath(folder);
Directory.CreateDirectory(Paths.BepInExRootPath);
Console.WriteLine($"Loader folder {Paths.BepInExRootPath}, running {seconds} s");

LevelData.LoadHub();
NetworkManager.Singleton.StartHost();
GameManager.SpawnPlayer(0, "Host", Vector3.zero, true);
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

const float step = 0.02f;
var clock = Stopwatch.StartNew();
for (var frame = 1; frame * step <= seconds; frame++)
{
    Engine.Frame(step);
    var wait = TimeSpan.FromSeconds(frame * step) - clock.Elapsed;
    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
}
