// Stand-in for the engine's UI (UnityEngine, UnityEngine.UI) and TextMeshPro (TMPro): plain holders
// of what the plug-in sets, with nothing drawn. A canvas measures the 1920x1080 reference size.
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        /// <summary>
        /// Other rects come from sizeDelta alone around a centred pivot, unlike Unity, which also
        /// adds the anchors' share of the parent's rect.
        /// </summary>
        public Rect rect => GetComponent<Canvas>() != null ? new Rect(-960f, -540f, 1920f, 1080f)
                                                            : new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    // Nothing is drawn, so the pixels are not kept.
    public class Texture2D(int width, int height, TextureFormat format, bool mipChain) : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored here, unlike Unity, which builds the sprite from
        /// them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = new(1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center }
    public enum TextWrappingModes { NoWrap }
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public UnityEngine.Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }

        public void SetText(string value) => text = value;

        /// <summary>"{0:N}" in the format stands for the value with N decimals.</summary>
        public void SetText(string format, float value)
            => text = Regex.Replace(format, @"\{0:(\d)\}", m => value.ToString("F" + m.Groups[1].Value, CultureInfo.InvariantCulture));
    }

    public class TextMeshProUGUI : TMP_Text { }
}
