/*
 * Checks the HUD while a dead player crawls. The game's spectate screen, mission HUD and shown
 * pings are hidden. A label gives the distance to the player's legs, and a marker follows them on
 * screen. When the legs are behind, the marker sticks to the screen's edge with an arrow. The
 * respawn hint appears only in Endless levels. After Resurrect_ServerRpc all of it is restored,
 * and a ping that was hidden before stays hidden.
 */
using Pigeon.Movement;
using PullYourselfTogether;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class HudTests
{
    private static Highlighter.Ping Ping(bool shown)
    {
        // Registers a ping whose graphic starts shown or hidden, so the test can tell restored
        // pings from ones that were never shown.
        var ping = new Highlighter.Ping { graphic = new GameObject("Ping").AddComponent<Image>() };
        ping.graphic.enabled = shown;
        Highlighter.pings.Add(ping);
        return ping;
    }

    private static string Text(string name) => World.Find(name).GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void Crawling_hides_the_game_hud_and_points_at_the_legs_until_back_up()
    {
        using var world = new World();
        var look = world.Me.PlayerLook;
        var (shown, hidden) = (Ping(true), Ping(false));
        world.Me.Kill(null, default);
        world.Run(0.04f);

        Assert.False(look.deathSpectateScreen.activeSelf);
        Assert.True(look.DisableMissionHUD);
        Assert.False(shown.graphic.enabled);
        Assert.Equal("YOUR LEGS\n4.0 m", Text("Label"));
        Assert.DoesNotContain("respawn", Text("Hint"));
        var marker = (RectTransform)World.Find("Legs").transform;
        var viewport = PlayerLook.LocalCamera.WorldToViewportPoint(Parts.Centre(Parts.Legs(world.Me)) + Vector3.up * 0.4f);
        // The marker's y is the viewport height of a point 0.4 m above the legs, moved so 0.5 is
        // the middle and scaled by the 1080 reference height.
        Assert.Equal((viewport.y - 0.5f) * 1080f, marker.anchoredPosition.y, 0.5f);
        Assert.False(World.Find("Arrow").activeSelf);

        // Turned round, the legs are behind: the marker goes to the screen's edge, with the arrow.
        UnityEngine.InputSystem.Mouse.current.delta.value = new Vector2(1800f, 0f);
        world.Run(0.02f);
        UnityEngine.InputSystem.Mouse.current.delta.value = Vector2.zero;
        world.Run(0.02f);
        Assert.True(World.Find("Arrow").activeSelf);
        // The bottom edge of the 1080-high canvas, -540, inset by 120.
        Assert.Equal(-540f + 120f, marker.anchoredPosition.y, 0.5f);

        LevelData.Instance.LevelFlags = LevelFlags.Endless;
        world.Run(0.02f);
        Assert.Contains("HOLD X  respawn", Text("Hint"));

        world.Me.Resurrect_ServerRpc(Vector3.zero);
        world.Run(0.04f);
        Assert.False(World.Find("PullYourselfTogether HUD").activeSelf);
        Assert.False(look.DisableMissionHUD);
        Assert.True(shown.graphic.enabled);
        Assert.False(hidden.graphic.enabled);
    }
}
