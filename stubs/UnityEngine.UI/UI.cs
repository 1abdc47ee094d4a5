// Stand-in for Unity's UnityEngine.UI, with the canvas types that Unity keeps in its UI module:
// plain values for the members that the park HUD reader reaches.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera? worldCamera { get; set; }

        // Stand-in canvases are not nested, so each is its own root.
        public Canvas rootCanvas => this;
    }

    public class CanvasRenderer : Component
    {
        public bool cull { get; set; }

        public float GetInheritedAlpha() => 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = new() { a = 1 };
        public Canvas? canvas { get; set; }
        public CanvasRenderer canvasRenderer { get; } = new();
        public RectTransform rectTransform { get; } = new();
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Image : Graphic
    {
        public Sprite? overrideSprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture? texture { get; set; }
        public Rect uvRect { get; set; }
    }

    public class Selectable : Behaviour { }
}
