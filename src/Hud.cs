/*
 * Draws a screen-space overlay for a local player who is a detached torso: a pulsing marker over
 * their own legs with the distance to them, an arrow pinned to the screen edge when the legs are
 * off screen or behind the camera, and a control hint along the bottom. Show builds the canvas on
 * first use. Each call hides the game's death spectate screen, mission HUD and visible pings, and
 * records what it hid in static flags and a list. Restore undoes exactly those changes, and
 * Destroy restores and then discards the canvas so the next Show rebuilds it.
 */
using System.Collections.Generic;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PullYourselfTogether;

// First-person UI pointing at your legs.
internal static class Hud
{
    /// <summary>
    /// Build creates the canvas and its child elements together, and every Show call shares them; a
    /// null canvas is the only signal that they need building.
    /// </summary>
    private static Canvas canvas;
    private static RectTransform marker;
    private static RectTransform arrow;
    private static Image icon;
    private static TextMeshProUGUI label;
    private static TextMeshProUGUI hint;
    /// <summary>
    /// These flags and hiddenPings record only what Show itself turned off, so Restore never
    /// re-enables something the game had already hidden.
    /// </summary>
    private static bool hidDeathScreen;
    private static bool hidMission;
    private static readonly List<Highlighter.Ping> hiddenPings = [];

    public static void Show(PlayerLook look, DeadPlayerPart torso)
    {
        // A null torso means there is nothing to point from, so the call doubles as a teardown.
        if (torso == null) { Restore(look); return; }
        var me = Player.LocalPlayer;

        if (look.deathSpectateScreen != null && look.deathSpectateScreen.activeSelf) { look.deathSpectateScreen.SetActive(false); hidDeathScreen = true; }
        if (!look.DisableMissionHUD) { look.DisableMissionHUD = true; hidMission = true; }

        // Only enabled graphics are disabled and remembered; ones already hidden are left alone,
        // so repeated calls add no duplicates to hiddenPings.
        foreach (var ping in Highlighter.pings)
            if (ping?.graphic != null && ping.graphic.enabled) { ping.graphic.enabled = false; hiddenPings.Add(ping); }

        if (canvas == null) Build(look);
        canvas.gameObject.SetActive(true);
        // The respawn hint appears only in levels with the Endless flag; a missing LevelData
        // counts as not endless.
        var revivable = LevelData.Instance != null && LevelData.Instance.LevelFlags.IsEnabled(LevelFlags.Endless);
        hint.SetText(revivable
            ? "WASD  crawl      SPACE  lunge      CLICK  watch your team      HOLD X  respawn"
            : "WASD  crawl      SPACE  lunge      CLICK  watch your team");

        var legs = Parts.Legs(me);
        var camera = PlayerLook.LocalCamera;
        // The canvas and hint stay up when the legs or camera are missing; only the marker is
        // hidden.
        if (legs == null || camera == null) { marker.gameObject.SetActive(false); return; }
        marker.gameObject.SetActive(true);

        // The target is lifted 0.4 units above the legs' centre, but the distance label measures
        // centre to centre.
        var at = Parts.Centre(legs) + Vector3.up * 0.4f;
        var meters = Vector3.Distance(Parts.Centre(torso), Parts.Centre(legs));
        // Under 10 m the distance gets one decimal, so 7.25 shows as 7.3 m; from 10 m on it is
        // whole metres.
        label.SetText(meters < 10f ? "YOUR LEGS\n{0:1} m" : "YOUR LEGS\n{0:0} m", meters);
        icon.color = me.Color;

        // Unscaled time keeps the pulse running when Time.timeScale is reduced or zero; the scale
        // swings between 0.92 and 1.08.
        var pulse = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 5f);
        marker.localScale = new Vector3(pulse, pulse, 1f);

        // Offsets are in canvas units, the size after CanvasScaler scaling, measured from the
        // screen centre where the marker's default centred anchors sit.
        var screen = ((RectTransform)canvas.transform).rect.size;
        var half = screen * 0.5f;
        var margin = new Vector2(110f, 120f);
        var viewport = camera.WorldToViewportPoint(at);
        var behind = viewport.z < 0f;
        // Viewport (0.75, 0.5) on a 1920-wide canvas gives an offset of (480, 0).
        var offset = new Vector2((viewport.x - 0.5f) * screen.x, (viewport.y - 0.5f) * screen.y);
        if (behind) offset = -offset; // 180 degrees is exactly where a 2D version of this breaks
        // On-screen means in front of the camera and inside the screen minus the margins, which
        // leave room for the marker's icon and label.
        var onScreen = !behind && Mathf.Abs(offset.x) < half.x - margin.x && Mathf.Abs(offset.y) < half.y - margin.y;

        if (!onScreen)
        {
            // A near-zero offset has no direction to clamp along, so it is pointed straight down.
            if (offset.sqrMagnitude < 1f) offset = new Vector2(0f, -1f);
            // Scales the offset until it reaches the inner border on whichever axis gets there
            // first: with half (960, 540) and margin (110, 120), an offset of (1700, 200) scales
            // by min(0.5, 2.1) to (850, 100).
            var scale = Mathf.Min((half.x - margin.x) / Mathf.Max(Mathf.Abs(offset.x), 0.001f),
                                  (half.y - margin.y) / Mathf.Max(Mathf.Abs(offset.y), 0.001f));
            offset *= scale;
        }

        marker.anchoredPosition = offset;
        arrow.gameObject.SetActive(!onScreen);
        if (!onScreen)
        {
            var dir = offset.normalized;
            // The arrow sits 70 units from the marker centre toward the legs. The sprite's apex
            // points up, so 90 degrees is subtracted from the direction angle: dir (1, 0) gives
            // -90 degrees, pointing right.
            arrow.anchoredPosition = dir * 70f;
            arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f);
        }
    }

    public static void Restore(PlayerLook look)
    {
        if (canvas != null && canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false);
        // Destroy passes null, so the current PlayerLook instance stands in.
        if (look == null) look = PlayerLook.Instance;
        var me = Player.LocalPlayer;

        if (hidDeathScreen)
        {
            hidDeathScreen = false;
            // The death spectate screen comes back only if the local player is still dead; after a
            // revive it stays hidden.
            if (look != null && look.deathSpectateScreen != null && me != null && !me.IsAlive)
                look.deathSpectateScreen.SetActive(true);
        }
        if (hidMission) { hidMission = false; if (look != null) look.DisableMissionHUD = false; }
        if (hiddenPings.Count > 0)
        {
            // A ping is re-enabled only if Highlighter still lists it, so pings removed in the
            // meantime are not switched back on.
            foreach (var ping in hiddenPings) if (ping?.graphic != null && Highlighter.pings.Contains(ping)) ping.graphic.enabled = true;
            hiddenPings.Clear();
        }
    }

    public static void Destroy()
    {
        Restore(null);
        // Only canvas is cleared; the other element fields keep stale references until the next
        // Show calls Build, which reassigns them all.
        if (canvas != null) Object.Destroy(canvas.gameObject);
        canvas = null;
    }

    private static void Build(PlayerLook look)
    {
        var go = new GameObject("PullYourselfTogether HUD", typeof(RectTransform));
        canvas = go.AddComponent<Canvas>();
        // DontDestroyOnLoad keeps the canvas across scene loads, so only Destroy removes it.
        Object.DontDestroyOnLoad(go);
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 500; // Above the game's own toasts and markers
        var scaler = go.AddComponent<CanvasScaler>();
        // Scaling against 1920 by 1080 with an even width/height match keeps the fixed sizes here
        // and in Show proportional across resolutions.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        // Text borrows the font and material of the game's killed-by text and copes with this
        // being null.
        var style = look.killedByText;

        marker = Rect("Legs", canvas.transform, new Vector2(160f, 160f));

        icon = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
        icon.transform.SetParent(marker, false);
        icon.sprite = Global.Instance.PlayerDeathIcons[1];
        icon.preserveAspect = true;
        // raycastTarget is off on every element, so the overlay catches no pointer input.
        icon.raycastTarget = false;
        ((RectTransform)icon.transform).sizeDelta = new Vector2(72f, 72f);
        ((RectTransform)icon.transform).anchoredPosition = new Vector2(0f, 18f);

        label = Text("Label", marker, style, 26f);
        ((RectTransform)label.transform).anchoredPosition = new Vector2(0f, -48f);

        // The arrow inside the marker, so it never fights the name over the same space
        arrow = Rect("Arrow", marker, new Vector2(34f, 30f));
        var img = arrow.gameObject.AddComponent<Image>();
        img.sprite = Triangle();
        img.raycastTarget = false;

        hint = Text("Hint", canvas.transform, style, 24f);
        var hr = (RectTransform)hint.transform;
        // The hint is anchored to the bottom centre, so anchoredPosition (0, 70) puts it 70 canvas
        // units above the bottom edge.
        hr.anchorMin = hr.anchorMax = new Vector2(0.5f, 0f);
        hr.sizeDelta = new Vector2(1600f, 40f);
        hr.anchoredPosition = new Vector2(0f, 70f);
        hint.color = new Color(1f, 1f, 1f, 0.85f);
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 size)
    {
        var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        r.SetParent(parent, false);
        r.sizeDelta = size;
        return r;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, TMP_Text style, float size)
    {
        var t = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        t.transform.SetParent(parent, false);
        if (style != null) { t.font = style.font; t.fontSharedMaterial = style.fontSharedMaterial; }
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        // With wrapping off, the 400-wide box clips nothing and long text overflows; the box
        // height is 2.6 times the font size, 67.6 for the 26-point label.
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.raycastTarget = false;
        ((RectTransform)t.transform).sizeDelta = new Vector2(400f, size * 2.6f);
        return t;
    }

    private static Sprite triangle;

    private static Sprite Triangle()
    {
        // The sprite and its texture are made once and reused by every later call.
        if (triangle != null) return triangle;
        const int n = 64;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[n * n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
            {
                // Each row's half-width shrinks linearly from about n/2 at the bottom row to
                // nothing at the top, giving an upward-pointing triangle. Alpha is the clamped
                // distance inside that edge, which softens the sides by one pixel. On the bottom
                // row the centre pixel has half 31.75 and distance 0.5, so its alpha is 1.
                var v = (y + 0.5f) / n;
                var half = (1f - v) * n * 0.5f;
                var a = Mathf.Clamp01(half - Mathf.Abs(x + 0.5f - n * 0.5f));
                pixels[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        tex.SetPixels32(pixels);
        // Passing true for makeNoLongerReadable uploads the pixels to the GPU and drops the CPU
        // copy, so the texture cannot be read or edited afterward.
        tex.Apply(false, true);
        return triangle = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
    }
}
