/*
 * Loads the mod: it binds the settings, makes a hidden object that outlives scene loads to drive
 * the per-frame work, and applies the Harmony patches. Runner's Update ticks the network, then the
 * client crawl, then the puppets. Its FixedUpdate runs the host-only crawl and mix-up steps, and
 * its LateUpdate runs the mix-up late step. Each of these catches and logs its own exceptions, so
 * a throw in one frame does not stop the next. OnDestroy undoes the patches and clears the shared
 * static state.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PullYourselfTogether;

/// <summary>
/// Pull yourself together.
///
/// When you die, your torso can crawl back to your legs (WASD, Space to lunge).
///
/// Two downed players can be put back together wrong, with one's torso on the other's
/// legs. The body comes apart by itself after a while, or earlier when the split key is
/// held.
/// </summary>
[BepInPlugin(Guid, Title, Version)]
[BepInProcess("Mycopunk.exe")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "galrezo.mycopunk.pullyourselftogether";
    public const string Title = "Zorvex's Pull Yourself Together";
    public const string Version = "0.1.0";

    /// <summary>Sent in the hello. A player with another number is treated as not
    /// having the mod.</summary>
    public const int Protocol = 1;

    // ------------------------------------------------------------ configuration

    internal static ConfigEntry<bool>      Enabled;
    internal static ConfigEntry<bool>      Mixups;
    internal static ConfigEntry<float>     CrawlSpeed;
    internal static ConfigEntry<float>     LookSensitivity;
    internal static ConfigEntry<float>     MixSeconds;
    internal static ConfigEntry<Key>       SplitKey;

    internal static ManualLogSource Log;
    private Harmony harmony;
    private GameObject runner;

    internal static Vector3 PoseEuler = new Vector3(90f, 0f, 0f);

    private void Awake()
    {
        Log = Logger;

        Enabled = Config.Bind("Crawling", "Enabled", true,
            "Crawl your torso back to your legs when you die (WASD, Space to lunge).");
        CrawlSpeed = Config.Bind("Crawling", "CrawlSpeed", 2.4f,
            new ConfigDescription("How fast a torso crawls, in metres a second (on the host).",
                new AcceptableValueRange<float>(0.5f, 6f)));
        LookSensitivity = Config.Bind("Crawling", "LookSensitivity", 0.1f,
            new ConfigDescription("How fast the mouse turns the crawling camera.",
                new AcceptableValueRange<float>(0.01f, 1f)));

        Mixups = Config.Bind("Mix-ups", "Enabled", true,
            "Two downed players can be put back together wrong: one's torso on the other's legs (on the host).");
        MixSeconds = Config.Bind("Mix-ups", "Seconds", 60f,
            new ConfigDescription("How long a mixed-up body holds together before it comes apart by itself (on the host).",
                new AcceptableValueRange<float>(10f, 600f)));
        SplitKey = Config.Bind("Mix-ups", "SplitKey", Key.H,
            "Hold it to pull a mixed-up body apart early.");

        runner = new GameObject("PullYourselfTogether");
        // Kept across scene loads and hidden from the hierarchy and from saving, so the Runner
        // keeps ticking through level changes.
        DontDestroyOnLoad(runner);
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<Runner>();

        harmony = new Harmony(Guid);
        // Applies every Harmony patch class found in this assembly.
        harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{Title} {Version} loaded");
    }

    private void OnDestroy()
    {
        harmony?.UnpatchSelf();
        Mixup.Clear();
        Puppet.Clear();
        Hud.Destroy();
        // Besides removing the message handlers, this also empties the modded-player list and the
        // crawl inputs.
        Net.Unregister();
        if (runner != null) Destroy(runner);
    }
}

/// <summary>
/// Runs the mod's work every frame, and the test files.
/// </summary>
internal sealed class Runner : MonoBehaviour
{
    private float nextFileCheck;

    private void Update()
    {
        try
        {
            Net.Tick();
            Crawl.ClientUpdate();
            Puppet.Tick();
        }
        catch (Exception e) { Plugin.Log.LogWarning("Pull Yourself Together: " + e); }

        // Unscaled time is used, so the half-second file check keeps running while time is paused
        // or scaled.
        if (Time.unscaledTime >= nextFileCheck)
        {
            nextFileCheck = Time.unscaledTime + 0.5f;
            TestFiles();
        }
    }

    private void FixedUpdate()
    {
        // Crawl physics and mix-up timing are run only by the host; clients just get the results.
        if (!Net.IsHost) return;
        try
        {
            Crawl.HostFixedUpdate();
            Mixup.HostFixedUpdate();
        }
        catch (Exception e) { Plugin.Log.LogWarning("Pull Yourself Together (host): " + e); }
    }

    private void LateUpdate()
    {
        try { Mixup.LateUpdate(); }
        catch (Exception e) { Plugin.Log.LogWarning("Pull Yourself Together: " + e); }
    }

    // ------------------------------------------------------------- test files
    //
    // For working on this without playing through it. In the hub, write a file in the
    // BepInEx folder. Within half a second it is done and the file is deleted.

    private static void TestFiles()
    {
        static string Read(string name)
        {
            var path = System.IO.Path.Combine(Paths.BepInExRootPath, "pullyourselftogether-" + name + ".txt");
            if (!System.IO.File.Exists(path)) return null;
            // The file is deleted as soon as it is read, so each file triggers once. If reading or
            // deleting throws, the result is null and is treated as no file.
            try { var text = System.IO.File.ReadAllText(path); System.IO.File.Delete(path); return text; }
            catch (Exception) { return null; }
        }

        static float[] Numbers(string text)
        {
            // A word that fails to parse is left as 0 in its slot, so positions still line up. For
            // example, "1, x 3" gives [1, 0, 3].
            var words = text.Split(new[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var numbers = new float[words.Length];
            for (int i = 0; i < words.Length; i++)
                float.TryParse(words[i], System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out numbers[i]);
            return numbers;
        }

        // Test files are acted on only in the hub; elsewhere they stay on disk until the player is
        // next in the hub.
        if (!LevelData.IsHub) return;

        var f = Read("die");
        if (f != null && Player.LocalPlayer != null && Player.LocalPlayer.IsAlive)
        {
            Plugin.Log.LogInfo("Pull Yourself Together test: dying");
            Player.LocalPlayer.RespawnPoint = null;
            Player.LocalPlayer.Kill(null, default);
        }

        f = Read("crawl");
        if (f != null)
        {
            // "legs" is removed before parsing, so "legs 5" gives [5] and forces the legs case
            // with 5; with no number it uses 10. Otherwise at least three numbers are needed. "1 0
            // 3 1" gives move (1, 0), value 3, and the flag true, because the fourth number is
            // above 0.5.
            var n = Numbers(f.Replace("legs", ""));
            if (f.Contains("legs")) Crawl.Force(Vector2.zero, n.Length > 0 ? n[0] : 10f, false, true);
            else if (n.Length >= 3) Crawl.Force(new Vector2(n[0], n[1]), n[2], n.Length >= 4 && n[3] > .5f, false);
        }

        if (Read("bones") != null) Debug.DumpRig();

        f = Read("pose");
        if (f != null)
        {
            var n = Numbers(f);
            if (n.Length >= 3)
            {
                // Three Euler angles in degrees, such as "90 0 0", replace the crawl pose until
                // the next pose file.
                Crawl.Pose = Quaternion.Euler(n[0], n[1], n[2]);
                Plugin.Log.LogInfo("Pull Yourself Together test: pose " + Crawl.Pose.eulerAngles);
            }
        }
    }
}
